/*
 * Checks and records the event stream of one Codex attempt, reading the thread and turn ids bound
 * in the work store and rejecting any event that names another thread or turn. Receive handles one
 * message at a time and returns true only for turn/completed, which passes the turn to Terminal.
 * Terminal validates the final status and answer and closes the attempt in the store. It is also
 * called directly during reconciliation. The messageBytes counter lives on the instance, so one
 * reader covers one stream.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;

namespace CalbeNix.Node;

[SupportedOSPlatform("windows")]
internal sealed class CodexEventReader(NodeWorkStore work, string attempt)
{
    private NodeWorkStore    work = work;
    private string    attempt = attempt;
    /// <summary>
    /// Running UTF-8 byte total of every agent message delta this reader has seen.
    /// </summary>
    private long messageBytes;
    public Task<bool> Receive(JsonElement message)
    {
        var method = message.GetProperty("method").GetString();
        // These account and status notices are dropped without being recorded in the store.
        if(method is "account/updated" or "account/rateLimits/updated" or "remoteControl/status/changed")
            return Task.FromResult(false);
        var value=message.GetProperty("params");
        // The binding is re-read for each message, so a turn id bound after the turn/start reply
        // is seen by later events.
        var binding=work.ReadCodexAttempt(attempt);
        // Every method except thread/started must carry a valid threadId; Id throws if it is
        // missing or malformed.
        if(method is not "thread/started" && DedicatedCodexAdapter.Id(value,"threadId")!=binding.ThreadId)throw DedicatedCodexAdapter.Fault("codex_foreign_thread_event");
        // For the listed methods turnId is required as well as matching, because Id throws when it
        // is absent.
        if(method is "thread/tokenUsage/updated" or "item/agentMessage/delta" or "item/started" or "item/completed" or "item/reasoning/summaryTextDelta" or "item/reasoning/summaryPartAdded" or "item/reasoning/textDelta" or "error" && DedicatedCodexAdapter.Id(value,"turnId")!=binding.TurnId)throw DedicatedCodexAdapter.Fault("codex_foreign_turn_event");
        // Any other event that happens to carry threadId or turnId must also match the binding.
        if(value.TryGetProperty("threadId",out var eventThread)&&eventThread.GetString()!=binding.ThreadId)throw DedicatedCodexAdapter.Fault("codex_foreign_thread_event");
        if(value.TryGetProperty("turnId",out var eventTurn)&&eventTurn.GetString()!=binding.TurnId)throw DedicatedCodexAdapter.Fault("codex_foreign_turn_event");
        AiUsage? usage=null;
        switch(method)
        {
            case "thread/started":if(DedicatedCodexAdapter.Id(value.GetProperty("thread"),"id")!=binding.ThreadId)throw DedicatedCodexAdapter.Fault("codex_foreign_thread_event");break;
            case "turn/started":if(DedicatedCodexAdapter.Id(value.GetProperty("turn"),"id")!=binding.TurnId)throw DedicatedCodexAdapter.Fault("codex_foreign_turn_event");break;
            case "thread/tokenUsage/updated":
            {var tokenUsage=value.GetProperty("tokenUsage");usage=ReadUsage(tokenUsage.GetProperty("last"));break;}
            case "item/agentMessage/delta":
            // The 8192-byte limit is cumulative: two 5000-byte deltas total 10000 and fail on the
            // second.
            messageBytes += Encoding.UTF8.GetByteCount(value.GetProperty("delta").GetString()!);if(messageBytes > 8192)throw DedicatedCodexAdapter.Fault("codex_output_limit");break;
            case "item/started":AssertItem(value.GetProperty("item"));break;
            case "item/completed":
            {var item = value.GetProperty("item");AssertItem(item);if(IsFinal(item))work.RecordCodexFinalItem(attempt,binding.ThreadId!,binding.TurnId!,DedicatedCodexAdapter.Id(item,"id"),item.GetProperty("text").GetString());break;}
            // GetBoolean throws unless willRetry is a JSON boolean, so the error event's shape is
            // checked before it is recorded.
            case "error":_=value.GetProperty("willRetry").GetBoolean();break;
            case "turn/completed":Terminal(value.GetProperty("turn"));return Task.FromResult(true);
            case "item/reasoning/summaryTextDelta":
            case "item/reasoning/summaryPartAdded":
            case "item/reasoning/textDelta":
            case "thread/status/changed":break;
            // Any method not listed above ends the attempt with a fault.
            default:throw DedicatedCodexAdapter.Fault("codex_unapproved_event");
        }
        // Token usage is non-null only for tokenUsage events; other accepted events record null.
        work.RecordCodexEvent(attempt,usage);return Task.FromResult(false);
    }
    public void Terminal(JsonElement turn)
    {var binding=work.ReadCodexAttempt(attempt);if(DedicatedCodexAdapter.Id(turn,"id")!=binding.TurnId)throw DedicatedCodexAdapter.Fault("codex_foreign_turn_event");var value=turn.GetProperty("status");var status=value.GetString();
        // Allows at most 128 items. Any item that is not a user message, agent message or
        // reasoning fails the whole turn.
        if(status is not("completed"or"interrupted"or"failed"))throw DedicatedCodexAdapter.Fault("codex_terminal_invalid");value=turn.GetProperty("items");if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()>128)throw DedicatedCodexAdapter.Fault("codex_output_invalid");foreach(JsonElement item in value.EnumerateArray())AssertItem(item);string? final=null;
        if(status=="completed")
        {
            // A completed turn needs exactly one final answer item. An empty item list is accepted
            // only when a final item was already recorded from an item/completed event.
            var finals=value.EnumerateArray().Where(IsFinal).ToArray();
            // When a final item was recorded earlier, the turn's final item must have the same id
            // and text.
            if(finals.Length==1)
            {final=finals[0].GetProperty("text").GetString();if(binding.FinalItemId!=null&&(binding.FinalItemId!=DedicatedCodexAdapter.Id(finals[0],"id")||binding.Result!=final))throw DedicatedCodexAdapter.Fault("codex_final_item_mismatch");}
            else if(finals.Length==0&&value.GetArrayLength()==0&&binding.FinalItemId!=null)final=binding.Result;
            else throw DedicatedCodexAdapter.Fault("codex_output_invalid");
            // The answer must be non-empty and at most 8192 UTF-8 bytes.
            if(final==null||final.Length<=0||Encoding.UTF8.GetByteCount(final)>8192)throw DedicatedCodexAdapter.Fault("codex_output_limit");
        }
        // Usage comes from the stored binding, which holds what tokenUsage events recorded.
        work.RecordCodexEvent(attempt,null);work.FinishCodexAttempt(attempt,binding.ThreadId!,DedicatedCodexAdapter.Id(turn,"id"),status!,final,binding.Usage);}
    private static void AssertItem(JsonElement item)
    {var type=item.GetProperty("type").GetString();if(type is not("userMessage"or"agentMessage"or"reasoning"))throw DedicatedCodexAdapter.Fault("codex_tool_use_denied");}
    /// <summary>
    /// Counts as final when the item is an agent message whose phase is absent, null or
    /// final_answer.
    /// </summary>
    private static bool IsFinal(JsonElement item)=>item.GetProperty("type").GetString()=="agentMessage"&&(!item.TryGetProperty("phase",out var phase)||phase.ValueKind==JsonValueKind.Null||phase.GetString()=="final_answer");
    private static AiUsage ReadUsage(JsonElement usage)
    {
        // Each count must be an integer from 0 to 1,000,000,000.
        long Number(string key){var item=usage.GetProperty(key);if(!item.TryGetInt64(out var number)||number<0||number>1000000000)throw DedicatedCodexAdapter.Fault("codex_usage_invalid");return number;}
        // Totals must add up: input 100 and output 40 need total 140. Cached input may not exceed
        // input, and reasoning output may not exceed output.
        var input=Number("inputTokens");var output=Number("outputTokens");var total=Number("totalTokens");if(total!=input+output||Number("cachedInputTokens")>input||Number("reasoningOutputTokens")>output)throw DedicatedCodexAdapter.Fault("codex_usage_invalid");return new(input,output,total);
    }
}
