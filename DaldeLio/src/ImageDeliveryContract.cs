using System.Text.RegularExpressions;

namespace DaldeLio;

/// <summary>
/// One image delivery task: a client-owned input object, the output format and target, and the
/// hard byte and decoded-pixel ceilings of the output.
/// </summary>
public sealed record ImageDeliveryTask(
 ImageObjectReference Input,string OutputFormat,ImageSpecification Target,long MaximumOutputBytes,long MaximumDecodedPixels);

public static partial class ImageDeliveryContract
{
 static readonly string[] Fits=["contain","cover","stretch"];
 static readonly string[] Anchors=["center","top","bottom","left","right"];
 static readonly string[] Transparencies=["preserve","opaque","allow"];
 static readonly string[] ColorSpaces=["srgb","preserve"];
 static readonly string[] Orientations=["normalize","preserve"];
 [GeneratedRegex("^#[0-9A-Fa-f]{6}(?:[0-9A-Fa-f]{2})?$")] private static partial Regex Color();
 [GeneratedRegex("^[0-9a-f]{64}$")] private static partial Regex Sha256();
 static void Require(bool condition,string message){ if(!condition) throw new ApiFault(400,"invalid_image_task",message); }
 static bool Choice(string? value,string[] allowed)=>value is null || allowed.Contains(value,StringComparer.Ordinal);

 /// <summary>
 /// Each stated value must be one the task schema lists; null stays unknown. A target (required)
 /// must state both dimensions and its fit.
 /// </summary>
 public static void ValidateSpec(ImageSpecification spec,bool target)
 {
  Require(spec is not null,"Image specification required.");
  Require(spec.Width is null or >0 && spec.Height is null or >0,"Image dimensions must be positive.");
  Require(!target || spec.Width is not null && spec.Height is not null && spec.Fit is not null,"A target needs width, height and fit.");
  Require(Choice(spec.Fit,Fits) && Choice(spec.CropAnchor,Anchors) && Choice(spec.Transparency,Transparencies) &&
   Choice(spec.ColorSpace,ColorSpaces) && Choice(spec.Orientation,Orientations),"Unsupported image specification value.");
  Require(spec.PaddingColor is null || Color().IsMatch(spec.PaddingColor),"Padding colour must be #RRGGBB or #RRGGBBAA.");
 }

 /// <summary>
 /// The input must name a PNG or JPEG object with its byte count and lowercase SHA-256; the pixel
 /// ceiling must admit the target itself, e.g. 800x600 needs at least 480000.
 /// </summary>
 public static void Validate(ImageDeliveryTask task)
 {
  Require(task?.Input is not null && task.Target is not null,"Image task input and target required.");
  var input=task.Input;
  Require(!string.IsNullOrWhiteSpace(input.ObjectId) && input.ObjectId.Length<=200 && input.MediaType is "image/png" or "image/jpeg" &&
   input.Bytes>0 && input.Sha256 is not null && Sha256().IsMatch(input.Sha256),"Input must be a bounded PNG/JPEG object reference with bytes and SHA-256.");
  Require(task.OutputFormat is "png" or "jpeg","Output format must be png or jpeg.");
  ValidateSpec(task.Target,true);
  Require(task.MaximumOutputBytes>0 && task.MaximumDecodedPixels>0,"Output ceilings must be positive.");
  Require((long)task.Target.Width!.Value*task.Target.Height!.Value<=task.MaximumDecodedPixels,"The decoded pixel ceiling is below the target size.");
 }
}
