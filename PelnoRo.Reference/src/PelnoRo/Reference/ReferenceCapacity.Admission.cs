using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelnoRo.Reference;

public static class ReferenceCapacity
{
    /// <summary>
    /// Serializes admission checks with the writes they guard, within this process only.
    /// </summary>
    private static readonly object gate=new();
    public static ReferenceCapacityUsage Inspect(string root,ReferenceCapacityLimits limits,int maximumResponseBytes)
    {
        ReferenceCapacityLimits.Validate(limits);
        if(!Path.IsPathFullyQualified(root)||maximumResponseBytes<1||maximumResponseBytes>4_194_304)throw new ReferenceCapacityException("reference_capacity_scope_invalid");
        // Taking one more name than the limit detects an overflow without listing a large
        // directory.
        var names=Directory.EnumerateFiles(root,"*",SearchOption.TopDirectoryOnly).Take(limits.MaximumFiles+1).ToArray();
        if(names.Length>limits.MaximumFiles)throw new ReferenceCapacityException("reference_capacity_exceeded");
        long bytes=0,reserved=0,incomplete=0;
        var evidence=new Dictionary<string,long>(StringComparer.Ordinal);
        foreach(var n in names)
        {
            var f=new FileInfo(n);
            if((f.Attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new ReferenceCapacityException("reference_capacity_file_invalid");
            bytes=checked(bytes+f.Length);evidence.Add(f.Name,f.Length);
        }
        foreach(var started in evidence.Keys.Where(n=>n.EndsWith(".started",StringComparison.Ordinal)))
        {
            // Removes the eight characters of ".started"; each missing ".response" or ".completed"
            // partner counts as one pending file.
            string stem=started[..^8];bool hasResponse=evidence.TryGetValue(stem+".response",out long responseBytes),complete=evidence.ContainsKey(stem+".completed");
            if(!hasResponse)incomplete++;if(!complete)incomplete++;
            // Reserves room for a full response, minus what is already written, plus 8192 bytes
            // for a missing completion. With a 4096-byte limit, a 1000-byte response and no
            // ".completed", the reserve is 3096+8192=11288.
            if(!hasResponse||!complete)reserved+=Math.Max(0,maximumResponseBytes-responseBytes);if(!complete)reserved+=8_192;
        }
        return new(evidence.Count,bytes,incomplete,reserved);
    }
    public static void Admit(string root,ReferenceCapacityLimits limits,int maximumResponseBytes,Action writeStarted)
    {
        lock(gate){
            var usage=Inspect(root,limits,maximumResponseBytes);
            long outcomeOutbox=checked(8_192L+maximumResponseBytes+8_192L);
            // The 3 extra files and the outbox bytes keep room for this request's own outcome
            // files.
            if(usage.Files+usage.ReservedFiles+3>limits.MaximumFiles||usage.Bytes+usage.ReservedBytes>limits.MaximumBytes-outcomeOutbox)throw new ReferenceCapacityException("reference_capacity_exceeded");
            // Runs inside the lock, so the next Inspect sees this request's started file.
            writeStarted();
        }
    }
    public static void Complete(Action writeResponseAndReceipt){lock(gate)writeResponseAndReceipt();}
}
