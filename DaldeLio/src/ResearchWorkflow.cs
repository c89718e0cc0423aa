namespace DaldeLio;

/// <summary>研究任务的预算上限：记录数、来源层级与报告阅读数。</summary>
public sealed record ResearchBudget(
    int MaxTraceItems = 200,
    int MaxDepth = 6,
    int MaxReportedReads = 100);

/// <summary>建立研究任务的可见参数。</summary>
public sealed record ResearchStart(
    string IdempotencyKey,
    string GoalSummary,
    string SharingMode,
    ResearchBudget Budget,
    string SharingNoticeVersion,
    string? PrincipalRef = null,
    CandidateNeedRef? NeedRef = null);

/// <summary>研究断点。</summary>
public sealed record ResearchCheckpoint(
    string Summary,
    string? NextSourceUrl = null,
    string? Continuation = null,
    string? LastTraceItemId = null);

/// <summary>对研究任务的一次变更请求。</summary>
public sealed record ResearchChange(
    string TaskId,
    int ExpectedVersion,
    string Action,
    ResearchCheckpoint? Checkpoint = null);

/// <summary>可共享的公开来源事实。</summary>
public sealed record ResearchPublicFact(
    string Url,
    string State,
    string? SourceVersion = null,
    string? ContentSha256 = null);
