/*
 * Dispatches the `--programmatic-batch-*` command-line forms and runs one bound batch.
 * `TryRunAsync` matches each argument shape exactly and maps it to an exit code. It returns null
 * when the arguments are not a batch command, and throws when a batch command has the wrong shape.
 * Execution goes through `ExecuteWithStartupFailureAsync`, which reads the run inputs, binds them
 * through the authority and verifies the pinned input files before handing off to the worker. A
 * `stage` label follows that path so that a startup failure can either be sealed into a receipt or
 * reported through a callback.
 */
using System.Text;
using System.Text.Json;

namespace DaldeLio;

internal static class ProgrammaticBatchCommands
{
    /// <summary>
    /// Run directory root used by the template, receipt, file and execute commands.
    /// </summary>
    const string TrialRoot=@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-trial-01";
    /// <summary>
    /// Used only to build the authority path that the template prints.
    /// </summary>
    const string ControlRoot=@"D:\PelnoRoResearch\PELNORO-DEEP-20261021-01\server-landing-control-01\restricted-access-01";

    /// <summary>
    /// Returns the worker's receipt, a receipt stored earlier for the same lease, or a sealed
    /// `initialize` failure receipt; any other error goes to `saveFailure` with the current stage
    /// and is rethrown.
    /// </summary>
    internal static async Task<ProgrammaticBatchReceipt> ExecuteWithStartupFailureAsync(string root,string runId,
        string requestSha,string policySha,string authoritySha,IProgrammaticBatchBindingAuthority authority,
        Func<IProgrammaticTransport> transportFactory,Action<string,Exception> saveFailure)
    {
        // Each step first sets `stage`, so the catch block sees the last step that was entered.
        string stage="run_path";
        // The lease stays null until `Bind` returns, and `workerEntered` turns true only after the
        // transport exists; the catch block uses both to pick its path.
        ProgrammaticBatchLease? lease=null;
        bool workerEntered=false;
        try
        {
            string runPath=ProgrammaticBatchContract.RunPath(root,runId);
            stage="read_policy";
            // Policy and request are read with a 65536 limit; seeds below get 1048576.
            string policyWire=ProgrammaticBatchDelivery.ReadText(Path.Combine(runPath,"inputs","policy.json"),65536);
            stage="read_request";
            string requestWire=ProgrammaticBatchDelivery.ReadText(Path.Combine(runPath,"inputs","request.json"),65536);
            stage="bind";
            // `Bind` receives both wire texts together with the three expected hashes, and the
            // policy is then taken from the resulting lease.
            lease=authority.Bind(requestWire,policyWire,requestSha,policySha,authoritySha);
            ProgrammaticBatchPolicy policy=lease.Policy;
            // A stored receipt for this lease is returned before config or seeds are read, so
            // repeating the execution does not run the worker again.
            ProgrammaticBatchReceipt? previous=ProgrammaticBatchWorker.ReadPrevious(lease);
            if(previous is not null) return previous;
            stage="read_config";
            ProgrammaticRunConfig? config=JsonSerializer.Deserialize<ProgrammaticRunConfig>(
                ProgrammaticBatchDelivery.ReadText(Path.Combine(runPath,"inputs","config.json"),65536),Json.Options);
            stage="read_seeds";
            ProgrammaticCandidate[]? seeds=JsonSerializer.Deserialize<ProgrammaticCandidate[]>(
                ProgrammaticBatchDelivery.ReadText(Path.Combine(runPath,"inputs","seeds.json"),1048576),Json.Options);
            stage="input_pins";
            // Every input listed in the policy must match both its pinned byte length and its
            // SHA-256; a mismatch is reported as `batch_input_file_hash`.
            foreach(ProgrammaticBatchFile input in policy.Inputs)
            {
                string inputPath=Path.Combine(runPath,"inputs",input.Path);
                ServerLandingTrialEnvironment.SafeAncestors(inputPath);
                ProgrammaticBatchContract.Need(new FileInfo(inputPath).Length==input.Bytes
                    && ProgrammaticBatchDelivery.FileHash(inputPath)==input.Sha256,"batch_input_file_hash");
            }
            stage="worker_execute";
            // The factory runs before `workerEntered` is set, so if it throws, the failure is
            // still sealed as an initialize failure.
            IProgrammaticTransport transport=transportFactory();
            workerEntered=true;
            return await ProgrammaticBatchWorker.ExecuteAsync(lease,config!,seeds!,transport,CancellationToken.None);
        }
        catch(Exception error)
        {
            // The failure is sealed only when a lease exists, the worker has not started, the
            // stage moved past bind and the error is neither a fixture fault nor a cancellation.
            // Because `stage` stays `bind` during `ReadPrevious`, its errors are rethrown instead
            // of sealed. Example: a hash mismatch at `input_pins` returns a sealed receipt, while
            // a missing `policy.json` (no lease) calls `saveFailure("read_policy", ...)` and
            // rethrows.
            if(lease is not null && !workerEntered && stage!="bind"
                && error is not ProgrammaticFixtureFaultException and not OperationCanceledException)
                return ProgrammaticBatchWorker.SealFailure(lease,"initialize",error,0,null,null);
            // Errors from the callback are discarded so that `throw` still rethrows the original
            // error.
            try{saveFailure(stage,error);}catch(Exception){}
            throw;
        }
    }

    /// <summary>
    /// Legacy commands take priority and return 0. Arguments that don't begin with the batch prefix
    /// yield null so the caller can handle them, and any batch form not matched below ends in the
    /// throw at the bottom.
    /// </summary>
    internal static async Task<int?> TryRunAsync(string[] args)
    {
        if(ProgrammaticLegacyCommands.TryRun(args)) return 0;
        if(args.Length==0 || !args[0].StartsWith("--programmatic-batch-",StringComparison.Ordinal)) return null;
        if(args is ["--programmatic-batch-usage","--run-id",var usageRun,"--archive-id",var archiveId])
        {
            Console.WriteLine(Json.String(ProgrammaticBatchUsage.Command(usageRun,archiveId)));
            return 0;
        }
        // Windows only; the task update's own result becomes the exit code.
        if(args is ["--programmatic-batch-update-task","--mode",var mode,"--expected-xml-sha256",var xmlSha,
            "--expected-sddl-sha256",var sddlSha])
        {
            if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            return ProgrammaticSavedTaskUpdate.Command(mode,xmlSha,sddlSha);
        }
        // An optional fourth argument, `--legacy`, selects the Windows-only scheduled-task check
        // instead of the contract check.
        if(args is ["--programmatic-batch-verify-task","--xml-base64",_]
            or ["--programmatic-batch-verify-task","--xml-base64",_,"--legacy"])
        {
            string encoded=args[2];
            // 43692 base64 characters decode to at most 32769 bytes, so the decoded text is
            // measured again against 32768.
            ProgrammaticBatchContract.Need(encoded.Length<=43692,"batch_task_xml_size");
            string xml=Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            ProgrammaticBatchContract.Need(Encoding.UTF8.GetByteCount(xml)<=32768,"batch_task_xml_size");
            if(args.Length==4)
            {
                if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
                CaptureScheduledTask.VerifyDefinition(xml);
            }
            else ProgrammaticBatchContract.VerifyTaskDefinition(xml);
            // Only the definition text is checked; the output reports zero native operations and
            // zero writes.
            Console.WriteLine(Json.String(new
            {
                state="task_definition_verified_no_native_operation",
                native_operations=0,writes=0
            }));
            return 0;
        }
        if(args is ["--programmatic-batch-scope"])
        {
            // Prints fixed, unapproved scope figures; nothing is read or written.
            Console.WriteLine(Json.String(new
            {
                schema_version="pelnoro.programmatic-candidate-scope.v1",
                task_time_limit_seconds=ProgrammaticBatchContract.TaskSeconds,maximum_wall_clock_seconds=ProgrammaticBatchContract.WorkerSeconds,maximum_e2_requests=20,
                approved=false,extra_request_records=0,installed=false,
                note="Real protected control approval, approved baseline/input staging and installation are required; legacy roundtrip adapter is implemented."
            }));
            return 0;
        }
        // Builds a proposed config and seed list, hashes both, and pins those hashes plus the
        // UTF-8 byte counts of their `Json.String` forms in the policy. The printed wires come
        // from the same serializer, so saved copies of them match the pins; everything is printed
        // and nothing is written.
        if(args is ["--programmatic-batch-template"])
        {
            string proposedRun="pb-proposed-pilot-01";
            ProgrammaticRunConfig config=new()
            {
                RunId=proposedRun,StorageRoot=ProgrammaticBatchContract.RunPath(TrialRoot,proposedRun),
                Mode="bound_batch",BudgetStatus="unapproved_proposal",MaxRequests=120,
                MaxResponseBytes=41943040,MaxWallSeconds=ProgrammaticBatchContract.WorkerSeconds,MaxE2Requests=20,MaxE2Bytes=4194304,MaxE2Profiles=3
            };
            ProgrammaticCandidate[] seeds=[new ProgrammaticCandidate(
                "https://registry.modelcontextprotocol.io/v0.1/servers?limit=100&version=latest","registry","registry-pilot")];
            string configSha=ProgrammaticBatchContract.Hash(config);
            string seedsSha=ProgrammaticBatchContract.Hash(seeds);
            ProgrammaticBatchPolicy policy=new("pelnoro.programmatic-batch-policy.v1",false,false,null,null,null,
                new string('0',64),configSha,seedsSha,120,41943040,ProgrammaticBatchContract.TaskSeconds,ProgrammaticBatchContract.WorkerSeconds,20,4194304,3,
                [new ProgrammaticBatchService("registry-pilot","https://registry.modelcontextprotocol.io","/v0.1/servers",[])],
                [new ProgrammaticBatchFile("config.json",Encoding.UTF8.GetByteCount(Json.String(config)),configSha),
                    new ProgrammaticBatchFile("seeds.json",Encoding.UTF8.GetByteCount(Json.String(seeds)),seedsSha)],
                false);
            Console.WriteLine(Json.String(new
            {
                config_wire=Json.String(config),seeds_wire=Json.String(seeds),policy_wire=Json.String(policy),
                config_sha256=configSha,seeds_sha256=seedsSha,config,seeds,
                task_definition=ProgrammaticBatchContract.TaskDefinition(),
                authority=new ProgrammaticBatchAuthority("pelnoro.programmatic-authority.v1",false,false,
                    null,null,null,null,Path.Combine(ControlRoot,"programmatic-authority.json"),null,
                    [],null,null,null),
                budget=new
                {
                    approved=false,proposal=true,max_requests=120,max_response_bytes=41943040,
                    task_time_limit_seconds=ProgrammaticBatchContract.TaskSeconds,max_wall_seconds=ProgrammaticBatchContract.WorkerSeconds,max_e2_requests=20,
                    max_e2_bytes=4194304,max_e2_profiles=3,
                    consumed_requests=(long?)null,consumed_response_bytes=(long?)null,consumed_wall_seconds=(long?)null,
                    delivery="exact_manifest_and_receiver_budget",chunk_bytes=ProgrammaticBatchContract.ChunkBytes,installed=false
                }
            }));
            return 0;
        }
        if(args is ["--programmatic-batch-receipt","--run-id",var receiptRun])
        {
            string runPath=ProgrammaticBatchContract.RunPath(TrialRoot,receiptRun);
            Console.WriteLine(ProgrammaticBatchDelivery.ReadReceiptWire(runPath,receiptRun));
            return 0;
        }
        // If the offset does not parse as a long, the arguments fall through to the final throw.
        if(args is ["--programmatic-batch-file","--run-id",var fileRun,"--file-id",var fileId,"--offset",var offsetText]
            && long.TryParse(offsetText,out long offset))
        {
            string runPath=ProgrammaticBatchContract.RunPath(TrialRoot,fileRun);
            ProgrammaticBatchReceipt receipt=JsonSerializer.Deserialize<ProgrammaticBatchReceipt>(
                ProgrammaticBatchDelivery.ReadText(Path.Combine(runPath,"receipt.json"),ProgrammaticBatchContract.ReceiptBytes),Json.Options)!;
            // Files from a failed run are not served.
            ProgrammaticBatchContract.Need(receipt.State!="failed","batch_failed_not_importable");
            string deliveryPath=Path.Combine(runPath,"delivery.json");
            ServerLandingTrialEnvironment.SafeAncestors(deliveryPath);
            // `delivery.json` is size-checked before being read whole.
            ProgrammaticBatchContract.Need(new FileInfo(deliveryPath).Length<=1048576,"batch_receipt_size");
            ProgrammaticDelivery delivery=JsonSerializer.Deserialize<ProgrammaticDelivery>(
                File.ReadAllText(deliveryPath),Json.Options)!;
            // When the file id is not in the delivery list, the archive is the fallback. Its
            // manifest must validate against the run id and the delivery hash, and the receipt
            // must pin the manifest's hash. Only then is the delivery replaced by one listing just
            // the archive file.
            if(!delivery.Files.Any(f=>f.FileId==fileId))
            {
                ProgrammaticArchiveManifest archive=JsonSerializer.Deserialize<ProgrammaticArchiveManifest>(
                    ProgrammaticBatchDelivery.ReadText(Path.Combine(runPath,"archive.json"),65536),Json.Options)!;
                ProgrammaticBatchReceipt bound=JsonSerializer.Deserialize<ProgrammaticBatchReceipt>(
                    ProgrammaticBatchDelivery.ReadText(Path.Combine(runPath,"receipt.json"),ProgrammaticBatchContract.ReceiptBytes),Json.Options)!;
                ProgrammaticArchive.ValidateManifest(archive,fileRun,ProgrammaticBatchContract.Hash(delivery));
                ProgrammaticBatchContract.Need(bound.ArchiveManifestSha256==ProgrammaticBatchContract.Hash(archive),
                    "archive_receipt_binding");
                delivery=new ProgrammaticDelivery(delivery.SchemaVersion,delivery.RunId,[archive.File],
                    archive.File.Bytes,delivery.Missing);
            }
            Console.WriteLine(Json.String(ProgrammaticBatchDelivery.Chunk(runPath,delivery,fileId,offset)));
            return 0;
        }
        // Uses the scheduled binding authority and HTTP transport under the trial root; exit code
        // 0 means `completed` and 2 means any other receipt state.
        if(args is ["--programmatic-batch-execute","--run-id",var runId,"--grant-sha256",var requestSha,
            "--policy-sha256",var policySha,"--authority-sha256",var authoritySha])
        {
            ProgrammaticBatchReceipt receipt=await ExecuteWithStartupFailureAsync(TrialRoot,runId,requestSha,
                policySha,authoritySha,new ProgrammaticScheduledBindingAuthority(),
                ()=>new ProgrammaticHttpTransport(),
                (stage,error)=>ProgrammaticBatchStartupFailure.TrySave(TrialRoot,runId,requestSha,policySha,
                    authoritySha,stage,error,null));
            Console.WriteLine(Json.String(receipt));
            return receipt.State=="completed" ? 0 : 2;
        }
        // A batch-prefixed argument list of any other shape is rejected.
        throw new ProgrammaticPolicyException("batch_exact_arguments_required");
    }
}

/// <summary>
/// Pairs a role name with a URL; `ProgrammaticBridgeResult` carries an array of these.
/// </summary>
public sealed record ProgrammaticUrlRole(string Role,string Url);

public sealed record ProgrammaticBridgeResult(string PackageName,string VersionSpec,string AdapterVersion,
    string SourceBasis,string State,string InputTransport,string OutputTransport,string[] RemoteEndpoints,
    ProgrammaticUrlRole[] UrlRoles,string[] HeaderFilePaths,string[] Warnings);
