/*
 * Declares the task context, token usage and runner limit records; the limits default to 8 KiB
 * input and output, 1024 output tokens, one call and 30 seconds.
 */
namespace CalbeNix.Node;
using CalbeNix.Fixture;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record AiTaskContext(string TaskId,string BuyerId,string ProviderId,string Input);
public sealed record AiUsage(long InputTokens,long OutputTokens,long TotalTokens);
public sealed record AiRunnerLimits(int MaxInputBytes=8*1024,int MaxOutputBytes=8*1024,int MaxOutputTokens=1024,int MaxCalls=1,int TotalOutputTokenCap=1024,int TimeoutSeconds=30);
