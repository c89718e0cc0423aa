/*
 * Checks a portable node package directory before it can be installed or switched to. The path
 * must be an absolute folder on a local fixed drive with no links on it. The manifest is read
 * within a size limit, and its schema and version pick one of three layouts: test, tray or signed
 * release. Each layout has its own file whitelist and signature rules. Signed manifests are
 * checked against publisher trust, then the folder tree must match the whitelist exactly and every
 * file's size and SHA-256 must match the manifest. ValidPointerMetadata applies matching rules to
 * stored installation records.
 */
namespace CalbeNix.Node;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
public static class PortableNodePackage
{
 public const string ManifestFilename="portable-manifest.json"; public const string TestVersion="0.1.0-e3-03-test.1";
 public const string TrayVersion="0.1.0-r6-candidate.8"; public const string ReleaseVersion="0.1.0-r6-release.5";
 /// <summary>
 /// Maps each permission key a manifest may declare to its owner-facing description; Verify rejects
 /// any manifest permission that is not a key here (ordinal match).
 /// </summary>
 static readonly Dictionary<string,string> Permissions=new(StringComparer.Ordinal){["private_node_data"]="读写当前用户保护的外置节点数据；不复制身份或客户文件。",["fixed_worker_process"]="启动固定本地样本工作程序；不执行客户自带命令。",["loopback_api"]="仅监听本机回环 API；公共执行默认关闭。",["owner_local_controls"]="本人在本机管理暂停、退出与版本指针。",["manual_quick_tunnel"]="仅声明新增手动临时连接权限；仍需原连接入口单独确认，包不会启用它。",["manual_self_relay"]="仅声明主动连接已有 pelnoro.com 的固定运输；不自动连接，仍需本人确认原有限免费工具和十分钟范围，不续许可或修改网络。",["native_adapter"]="仅声明新增原应用适配权限；仍需原执行入口单独确认，包不会启用它。"};
 internal static bool IsSignedReleaseVersion(string value)=>value is "0.1.0-r6-release.1"or"0.1.0-r6-release.2"or"0.1.0-r6-release.3"or"0.1.0-r6-release.4"or ReleaseVersion;
 /// <summary>
 /// Also accepts every signed release version, so callers wanting only unsigned tray builds must
 /// also exclude IsSignedReleaseVersion, as Verify does.
 /// </summary>
 internal static bool IsTrayVersion(string value)=>value is "0.1.0-r4-test.1"or"0.1.0-r4-test.2"or"0.1.0-r4-test.3"or"0.1.0-r4-test.4"or"0.1.0-r4-test.5"or"0.1.0-r4-test.6"or"0.1.0-r4-test.7"or"0.1.0-r4-test.8"or"0.1.0-r4-test.9"or"0.1.0-r4-test.10"or"0.1.0-r5-invited.1"or"0.1.0-r6-release.1"or"0.1.0-r5-invited.2"or"0.1.0-r6-release.2"or"0.1.0-r5-invited.3"or"0.1.0-r6-release.3"or"0.1.0-r5-invited.4"or"0.1.0-r6-release.4"or"0.1.0-r5-invited.5"or ReleaseVersion or"0.1.0-r6-candidate.1"or"0.1.0-r6-candidate.2"or"0.1.0-r6-candidate.3"or"0.1.0-r6-candidate.4"or"0.1.0-r6-candidate.5"or"0.1.0-r6-candidate.6"or"0.1.0-r6-candidate.7"or TrayVersion;
 /// <summary>
 /// Rebuilt on each access and sorted ordinally so it can be compared with SequenceEqual against
 /// the sorted manifest paths.
 /// </summary>
 public static string[] AllowedFiles=>PortableNodePackageFiles.Node.Select(x=>"node/"+x).Concat(PortableNodePackageFiles.Worker.Select(x=>"worker/"+x)).Order(StringComparer.Ordinal).ToArray();
 public static string[] BaselinePermissions=>new[]{"private_node_data","fixed_worker_process","loopback_api","owner_local_controls"};
 internal static string PermissionDescription(string value)=>Permissions[value];
 /// <summary>
 /// The test suffix allows 1 to 9999 with no leading zero; \z, unlike $, also refuses a trailing
 /// newline.
 /// </summary>
 internal static bool IsVersion(string value)=>IsTrayVersion(value)||value is not null&&Regex.IsMatch(value,"\\A0\\.1\\.0-e3-03-test\\.[1-9][0-9]{0,3}\\z",RegexOptions.CultureInvariant);
 internal static bool IsSha(string value)=>value is not null&&Regex.IsMatch(value,"\\A[0-9a-f]{64}\\z",RegexOptions.CultureInvariant);
 /// <summary>
 /// Signature status must agree with whether the version is a signed release, and a record marked
 /// Active is valid only while its program files are "present".
 /// </summary>
 internal static bool ValidPointerMetadata(PortableInstallation result,string nodeId)=>result.NodeId==nodeId&&IsVersion(result.Version)&&IsSha(result.ManifestSha256)&&(result.PreviousVersion==null||IsVersion(result.PreviousVersion))&&result.Permissions!=null&&result.ExternalDataPreserved&&!result.PublicExecutionEnabled&&!result.AiAvailable&&(IsSignedReleaseVersion(result.Version)?result.SignatureStatus=="publisher_signed":result.SignatureStatus=="not_signed")&&(result.ProgramFilesState=="present"||result.ProgramFilesState=="removing"||result.ProgramFilesState=="removed")&&(!result.Active||result.ProgramFilesState=="present");
 internal static string Hash(byte[]bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
 internal static NodeFault Fault(string code,string message,int status=422)=>new(status,code,message,false,"修正请求后再试。",null);
 /// <summary>
 /// The root must be three characters like "C:\" on a Fixed drive, so UNC and mapped or removable
 /// drives fail. Each segment is refused if empty (doubled separator), "." or "..", ending in space
 /// or dot, or containing a colon or an invalid name character. For example, "D:\pkg\..\x" fails on
 /// "..". Links are checked on the final full path.
 /// </summary>
 internal static string SafeAbsolute(string path){if(!Path.IsPathFullyQualified(path)||path.StartsWith("\\\\",StringComparison.Ordinal)||path.Any(char.IsControl))throw Fault("unsafe_portable_path","便携程序必须使用获准的本机绝对目录。",400);var p=path.Replace('/',Path.DirectorySeparatorChar);var root=Path.GetPathRoot(p);if(root==null||root.Length!=3||root[1]!=':'||new DriveInfo(root).DriveType!=DriveType.Fixed)throw Fault("unsafe_portable_path","便携程序目录必须位于本机固定磁盘。",400);var parts=p[root.Length..].TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);if(parts.Any(x=>x.Length==0||x=="."||x==".."||x.EndsWith(' ')||x.EndsWith('.')||x.Contains(':')||x.IndexOfAny(Path.GetInvalidFileNameChars())>=0))throw Fault("unsafe_portable_path","便携目录不能含路径跳转或设备流。",400);var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));CheckNoLinks(full);return full;}
 /// <summary>
 /// Checks each growing prefix (C:\a, then C:\a\b); prefixes that do not exist yet are skipped, so
 /// a target path can be checked before it is created.
 /// </summary>
 internal static void CheckNoLinks(string path){var root=Path.GetPathRoot(path)!;foreach(var part in path[root.Length..].Split(Path.DirectorySeparatorChar,StringSplitOptions.RemoveEmptyEntries)){root=Path.Combine(root,part);if(Directory.Exists(root)||File.Exists(root))if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw Fault("portable_link_refused","包和程序目录不能经过符号链接或目录联接。",403);}}
 /// <summary>
 /// Length is checked before copying; the 256000 limit matches the parse limit Verify passes to
 /// NodeJson.
 /// </summary>
 internal static byte[] ReadManifest(string directory){var path=Path.Combine(directory,ManifestFilename);CheckNoLinks(path);using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);var length=s.Length;if(length<1||length>256000)throw Fault("portable_manifest_invalid","便携包清单大小不符合约定。",422);using var m=new MemoryStream();s.CopyTo(m);return m.ToArray();}
 public static PortableVerifiedPackage Verify(string packageDirectory)=>VerifyForPublisher(packageDirectory,PortablePackageSignature.ReleaseTrust);
 public static PortableVerifiedPackage VerifyForPublisher(string packageDirectory,PortablePublisherTrust publisher){var directory=SafeAbsolute(packageDirectory);if(!Directory.Exists(directory))throw Fault("portable_package_missing","找不到便携程序包目录。",404);var bytes=ReadManifest(directory);var m=NodeJson.ReadWithinLimit<PortablePackageManifest>(bytes,256000,new[]{"schema","version","target","runtime","signature_status","test_only","public_execution_enabled","ai_available","node_candidate_sha256","worker_candidate_sha256","permissions","files"});
  // Signed needs schema 3 and a signed release version; tray is signed, or schema 2 with an
  // unsigned tray version. Anything else uses the test whitelist. For example, schema 2 with a
  // release version gives signed=false and tray=false, and is then refused below because the
  // schema is not 1.
  bool signed=m.Schema==3&&IsSignedReleaseVersion(m.Version),tray=signed||m.Schema==2&&IsTrayVersion(m.Version)&&!IsSignedReleaseVersion(m.Version);var expectedFiles=tray?PortableTrayFiles.ForVersion(m.Version).Order(StringComparer.Ordinal).ToArray():AllowedFiles;
  // Permissions must be known, distinct and include every baseline entry. Signed manifests must be
  // publisher_signed and not test-only; the others must be not_signed and test-only. Each file may
  // be at most 256 MiB, and the manifest paths must equal the expected whitelist exactly.
  if(!tray&&(m.Schema!=1||IsTrayVersion(m.Version))||!IsVersion(m.Version)||m.Target!="win-x64"||m.Runtime!="10.0.12"||(signed?m.SignatureStatus!="publisher_signed"||m.TestOnly:m.SignatureStatus!="not_signed"||!m.TestOnly)||m.PublicExecutionEnabled||m.AiAvailable||!IsSha(m.NodeCandidateSha256)||!IsSha(m.WorkerCandidateSha256)||m.Permissions==null||m.Permissions.Any(p=>p==null||!Permissions.ContainsKey(p))||m.Permissions.Distinct(StringComparer.Ordinal).Count()!=m.Permissions.Length||BaselinePermissions.Except(m.Permissions,StringComparer.Ordinal).Any()||m.Files==null||m.Files.Any(f=>f==null||!IsSha(f.Sha256)||f.Bytes<0||f.Bytes>268435456)||!m.Files.Select(f=>f.Path).Order(StringComparer.Ordinal).SequenceEqual(expectedFiles,StringComparer.Ordinal))throw Fault("portable_manifest_invalid","清单必须为固定 Windows 程序、完整白名单与明确签名和能力状态。",422);
  // The signature is checked over the exact manifest bytes read, after content validation and
  // before any program file is opened.
  if(signed)PortablePackageSignature.Verify(bytes,PortablePackageSignature.Read(directory),publisher);
  // Top-level entries must be exactly the layout's fixed names, plus the signature file when
  // signed.
  var rootEntries=Directory.GetFileSystemEntries(directory,"*",SearchOption.TopDirectoryOnly);var fixedRoots=tray?new[]{"owner",ManifestFilename}:new[]{"node",ManifestFilename,"worker"};if(signed)fixedRoots=fixedRoots.Append("portable-manifest.signature.json").ToArray();if(!rootEntries.Select(Path.GetFileName).Order(StringComparer.Ordinal).SequenceEqual(fixedRoots.Order(StringComparer.Ordinal),StringComparer.Ordinal))throw Fault("portable_unlisted_file","包中出现白名单之外的文件或目录。",403);
  // Relative paths are converted to forward slashes so they compare with whitelist entries; a
  // directory that Walk lets through but fails File.Exists is refused as a data subfolder.
  var inventory=new List<string>();foreach(var root in tray?new[]{"owner"}:new[]{"node","worker"}){var path=Path.Combine(directory,root);CheckNoLinks(path);foreach(var file in Walk(path,directory,expectedFiles)){CheckNoLinks(file);if(!File.Exists(file))throw Fault("portable_unlisted_file","包中不能携带数据子目录。",403);inventory.Add(root+"/"+Path.GetRelativePath(path,file).Replace('\\','/'));}}
  if(!inventory.Order(StringComparer.Ordinal).SequenceEqual(expectedFiles,StringComparer.Ordinal))throw Fault("portable_unlisted_file","包中出现额外文件或缺少固定运行文件。",403);
  // OpenFile checks each file's size before it is hashed. The checked addition throws on overflow,
  // and the running total is capped at 512 MiB.
  long total=0;foreach(var f in m.Files!){using var s=OpenFile(directory,f);if(Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant()!=f.Sha256)throw Fault("portable_hash_mismatch","程序文件哈希与清单不符，不能安装或切换。",403);total=checked(total+f.Bytes);if(total>536870912)throw Fault("portable_package_limit","程序包超过本阶段固定容量。",413);}
  // The node and worker candidate hashes must equal the hashes listed for those exact paths;
  // Single throws unless exactly one entry matches.
  if(m.Files.Single(f=>f.Path==(tray?"owner/CalbeNix.Node.dll":"node/CalbeNix.Node.dll")).Sha256!=m.NodeCandidateSha256||m.Files.Single(f=>f.Path==(tray?"owner/reference/PelnoRo.ReferenceTool.dll":"worker/CalbeNix.Fixture.Worker.dll")).Sha256!=m.WorkerCandidateSha256)throw Fault("portable_hash_mismatch","候选组件哈希与文件清单不一致。",403);
  // Returns the manifest hash taken from the same bytes that were parsed and signature-checked.
  return new(m,Hash(bytes),total);}
 /// <summary>
 /// Yields files depth-first and lazily, checking each entry for links. A subfolder is entered only
 /// if some whitelisted path starts with its relative prefix.
 /// </summary>
 private static IEnumerable<string> Walk(string directory,string packageRoot,string[] allowed){foreach(var e in Directory.GetFileSystemEntries(directory)){CheckNoLinks(e);if(Directory.Exists(e)){var prefix=Path.GetRelativePath(packageRoot,e).Replace('\\','/')+"/";if(!allowed.Any(name=>name.StartsWith(prefix,StringComparison.Ordinal)))throw Fault("portable_unlisted_file","包中出现未列出的目录。",403);foreach(var sub in Walk(e,packageRoot,allowed))yield return sub;}else yield return e;}}
 /// <summary>
 /// The caller owns and disposes the returned stream; on a size mismatch it is disposed here before
 /// the fault is thrown.
 /// </summary>
 internal static FileStream OpenFile(string directory,PortablePackageFile file){var path=Path.Combine(directory,file.Path.Replace('/',Path.DirectorySeparatorChar));CheckNoLinks(path);var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(s.Length!=file.Bytes){s.Dispose();throw Fault("portable_hash_mismatch","程序文件大小与清单不符。",403);}return s;}
}
