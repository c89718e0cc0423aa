/*
 * Holds a work row's buyer, state, revision, update time, currency and quote terms in readonly
 * fields seeded from the record's positional values, exposed through get/init properties so
 * with-expressions can replace them. Deconstruct returns these alongside TaskId and OrderId in a
 * fixed order for positional unpacking.
 */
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
        private readonly string buyer = Buyer;
        private readonly string state = State;
        private readonly long revision = Revision;
        private readonly long updatedAt = UpdatedAt;
        private readonly string currency = Currency;
        private readonly QuoteTerms terms = Terms;

        public string Buyer
        {
            get => buyer;
            // An init assignment runs after the field initializer, so a value from a
            // with-expression or object initializer overrides the positional one.
            init => buyer = value;
        }

        public string State
        {
            get => state;
            init => state = value;
        }

        public long Revision
        {
            get => revision;
            init => revision = value;
        }

        public long UpdatedAt
        {
            get => updatedAt;
            init => updatedAt = value;
        }

        public string Currency
        {
            get => currency;
            init => currency = value;
        }

        public QuoteTerms Terms
        {
            get => terms;
            init => terms = value;
        }

        /// <summary>
        /// Callers unpack by position, so this order is a contract; several outs share a type (four
        /// strings, two longs), and reordering them would still compile but silently swap values.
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
