/*
 * Handles a fixed set of local command-line switches for normal capture. Two of them only check
 * the source or budget configuration files and send nothing. The others prepare a grant for one
 * request, import its receipt, or seal an unknown allowance. TryRun returns false when the first
 * argument is not one of its switches, and throws a 400 fault when a known switch has the wrong
 * argument shape. The prepare, import and seal paths open the verified existing ledger through
 * DeepInspectionBudget, and Prepare writes its files into the per-request directory from
 * LocalRequestRoot.
 */
namespace DaldeLio;

internal static class NormalCaptureCommands {
    /// <summary>
    /// The id is checked before it becomes a path segment, so every caller gets the check before
    /// touching files under the request root.
    /// </summary>
    internal static string LocalRequestRoot(string id)
    { NormalCaptureContract.RequestId(id); return Path.Combine(ServerLandingTrialContract.LocalRoot,".local","normal-capture-20261024-01","requests",id); }
    internal static bool TryRun(string[] args, out int exit) {
        // exit is never changed from 0; the return value only tells whether this handler took the
        // command.
        exit=0; if(args.Length==0||args[0] is not("--normal-capture-prepare"or"--normal-capture-sources"or"--normal-capture-prepare-configured"or"--normal-capture-prepare-budgeted"or"--normal-capture-budget"or"--normal-capture-import"or"--normal-capture-seal-unknown")) return false;
        // Only the bare switch matches here; any extra arguments fall through to the final fault.
        if(args is{Length:1}&&args[0]=="--normal-capture-budget") { var budgetConfiguration=NormalCaptureBudgetConfiguration.Load(NormalCaptureBudgetConfiguration.DefaultPath); Console.WriteLine(Json.String(new{reason="budget_configuration_validated_no_dispatch",configuration=budgetConfiguration.Selected(),sentRequests=0,receivedBytes=0,importedExtractorOutputs=0,remoteCheck="not_checked"})); return true; }
        if((args is{Length:1}&&args[0]=="--normal-capture-sources")||(args is{Length:3}&&args[0]=="--normal-capture-sources"&&args[1]=="--url")) {
            var configured=NormalCaptureSources.Load(NormalCaptureSources.DefaultPath);
            // With --url, Select yields the one matching source; without it, every configured
            // source is reported.
            var selected=args.Length==3?new[]{configured.Select(args[2])}:configured.Sources;
            Console.WriteLine(Json.String(new{reason="source_configuration_validated_no_dispatch",sourceConfigurationSha256=configured.Sha(),sources=configured.Sources.Length,selectedSources=selected,dispatched=0,receivedBytes=0,importedExtractorOutputs=0,remoteCheck="not_checked"}));return true;
        }
        // Positions are fixed: exactly eight arguments, with values at 2, 4 and 6 and the
        // authorization flag last.
        if(args.Length==8&&args[0] is("--normal-capture-prepare"or"--normal-capture-prepare-configured"or"--normal-capture-prepare-budgeted")&&args[1]=="--request-id"&&args[3]=="--url"&&args[5]=="--artifact-sha256"&&args[7]=="--authorize-normal-capture") {
            // Plain prepare skips source configuration; the other two call Select on the url only
            // for its check, before the clock file is read.
            var configured=args[0]=="--normal-capture-prepare"?null:NormalCaptureSources.Load(NormalCaptureSources.DefaultPath);configured?.Select(args[4]);
            var cap=args[0]=="--normal-capture-prepare-budgeted"?NormalCaptureBudgetConfiguration.Load(NormalCaptureBudgetConfiguration.DefaultPath):null;
            // The clock file must exist and hold 1 to 32768 bytes, and the strict UTF-8 decoder
            // throws on invalid byte sequences instead of replacing them.
            var local=LocalRequestRoot(args[2]);var clockFile=Path.Combine(local,"clock.json");ServerLandingTrialEnvironment.SafeAncestors(clockFile);var fi=new FileInfo(clockFile);NormalCaptureContract.Need(fi.Exists&&fi.Length is>0 and<=32768,"normal_capture_clock_input");var clock=ServerLandingTrialContract.Parse<NormalCaptureClock>(File.ReadAllText(clockFile,new System.Text.UTF8Encoding(false,true)));
            var data=new DeepInspectionBudget(PdfplumberResearchCapture.OpenVerifiedExistingLedger(ServerLandingTrialContract.LocalRoot));
            var grant=Prepare(data,args[2],args[4],args[6],clock,local,false,configured,cap);
            Console.WriteLine(Json.String(new{reason="admitted_not_dispatched",requestId=grant.RequestId,grantSha256=ServerLandingTrialContract.Hash(grant),startDeadlineUtc=grant.StartDeadlineUtc,receiptDeadlineUtc=grant.ReceiptDeadlineUtc,maximumBytes=grant.MaximumBytes}));return true;
        }
        if(args is{Length:3}&&args[0]=="--normal-capture-import"&&args[1]=="--request-id") {
            // The receipt's decoded request id must match the command's id, so a receipt for
            // another request cannot be imported under this directory.
            var local=LocalRequestRoot(args[2]);var file=Path.Combine(local,"receipt.json");ServerLandingTrialEnvironment.SafeAncestors(file);using var input=File.OpenRead(file);var bytes=NormalCaptureWire.ReadAsync(input,CancellationToken.None).GetAwaiter().GetResult();var decoded=NormalCaptureWire.Decode(bytes);NormalCaptureContract.Need(decoded.RequestId==args[2],"normal_capture_receipt_request");var data=new DeepInspectionBudget(PdfplumberResearchCapture.OpenVerifiedExistingLedger(ServerLandingTrialContract.LocalRoot));Console.WriteLine(Json.String(new{reason=data.ImportNormalCaptureReceipt(bytes),requestId=args[2]}));return true;
        }
        if(args is{Length:5}&&args[0]=="--normal-capture-seal-unknown"&&args[1]=="--request-id"&&args[3]=="--grant-sha256") {
            // Seal builds no local path, so it calls the id check directly.
            NormalCaptureContract.RequestId(args[2]);var data=new DeepInspectionBudget(PdfplumberResearchCapture.OpenVerifiedExistingLedger(ServerLandingTrialContract.LocalRoot));
            data.SealNormalCaptureUnknown(args[2],args[4]);
            Console.WriteLine(Json.String(new{reason="unknown_allowance_retained",requestId=args[2],dispatched=false}));return true;
        }
        // Reached when a known switch has the wrong argument count or flag names.
        throw new ApiFault(400,"normal_capture_exact_arguments","Exact bounded local command required.");
    }
    internal static NormalCaptureGrant Prepare(DeepInspectionBudget budget,string id,string url,string artifact,NormalCaptureClock observation,string output,bool fixture=false,NormalCaptureSources? sources=null,NormalCaptureBudgetConfiguration? configuration=null) {
        sources?.Select(url);ServerLandingTrialEnvironment.SafeAncestors(output);
        // CreateNew makes each file fail if it already exists, so a request directory can be
        // prepared once only. WriteThrough with Flush(true) puts the snapshots on disk before
        // admission, and grant.json is created first so a repeat prepare stops before
        // AdmitNormalCapture runs.
        Directory.CreateDirectory(output);if(sources is not null)using(var durableSource=new FileStream(Path.Combine(output,"source-configuration.json"),FileMode.CreateNew,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough)){durableSource.Write(sources.Snapshot());durableSource.Flush(true);}if(configuration is not null)using(var durableBudget=new FileStream(Path.Combine(output,"budget-configuration.json"),FileMode.CreateNew,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough)){durableBudget.Write(configuration.Snapshot());durableBudget.Flush(true);}using var f=new FileStream(Path.Combine(output,"grant.json"),FileMode.CreateNew,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough);
        var grant=budget.AdmitNormalCapture(id,url,artifact,observation,fixture,sources,configuration);
        var bytes=System.Text.Encoding.UTF8.GetBytes(Json.String(grant));f.Write(bytes);f.Flush(true);return grant;
    }
}

/// <summary>
/// Deserialized from the request's clock.json and handed to admission unchanged.
/// </summary>
public sealed record NormalCaptureClock(DateTimeOffset LocalSentUtc,DateTimeOffset RemoteUtc,DateTimeOffset LocalReceivedUtc,string ManagementReceiptSha256);
