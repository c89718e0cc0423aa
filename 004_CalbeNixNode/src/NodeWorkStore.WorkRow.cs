using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace CalbeNix.Node;

public sealed partial class NodeWorkStore
{
    private sealed partial record WorkRow
    {
        // Backing fields take the positional values, since these explicit properties replace the
        // ones the record would otherwise generate.
        private readonly string dla = Buyer;
        private readonly string dlb = State;
        private readonly long dlc = Revision;
        private readonly long dld = UpdatedAt;
        private readonly string dle = Currency;
        private readonly QuoteTerms dlf = Terms;

        /// <summary>
        /// Each property only reads and sets its backing field, so the record's value equality
        /// compares those fields directly.
        /// </summary>
        public string Buyer
        {
            get => dla;
            init => dla = value;
        }

        public string State
        {
            get => dlb;
            init => dlb = value;
        }

        public long Revision
        {
            get => dlc;
            init => dlc = value;
        }

        public long UpdatedAt
        {
            get => dld;
            init => dld = value;
        }

        public string Currency
        {
            get => dle;
            init => dle = value;
        }

        public QuoteTerms Terms
        {
            get => dlf;
            init => dlf = value;
        }

        /// <summary>
        /// Positional deconstruction order is TaskId, OrderId, Buyer, State, Revision, UpdatedAt,
        /// Currency, Terms; callers unpack by position, so reordering or inserting outputs silently
        /// rebinds their variables.
        /// </summary>
        public void Deconstruct(
            out string TaskId,
            out string OrderId,
            out string Buyer,
            out string State,
            out long Revision,
            out long UpdatedAt,
            out string Currency,
            out QuoteTerms Terms)
        {
            // TaskId and OrderId come from the record's other part.
            TaskId = this.TaskId;
            OrderId = this.OrderId;
            Buyer = this.Buyer;
            State = this.State;
            Revision = this.Revision;
            UpdatedAt = this.UpdatedAt;
            Currency = this.Currency;
            Terms = this.Terms;
        }
    }
}
