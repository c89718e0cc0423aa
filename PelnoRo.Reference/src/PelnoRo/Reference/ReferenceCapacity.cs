/*
 * Capacity limits for reference storage: a limits record defaulting to 256 files and 64 MiB, a
 * Validate guard, a usage snapshot and an IOException carrying a reason code.
 */
namespace PelnoRo.Reference;

public sealed record ReferenceCapacityLimits(int MaximumFiles,long MaximumBytes)
    {
    public static ReferenceCapacityLimits ControlledLocal{get;}=new(256,67_108_864);
    public static ReferenceCapacityLimits Validate(ReferenceCapacityLimits value)
        {
        // The accepted range is 8 to 10,000 files and 1 MiB to 1 GiB, so the default passes.
        if(value.MaximumFiles<8||value.MaximumFiles>10_000||value.MaximumBytes<1_048_576||value.MaximumBytes>1_073_741_824)
            throw new ReferenceCapacityException("reference_capacity_policy_invalid");
        return value;
        }
    }

public sealed record ReferenceCapacityUsage(long Files,long Bytes,long ReservedFiles,long ReservedBytes);

public sealed class ReferenceCapacityException(string code):IOException(code){public string Code{get;}=code;}
