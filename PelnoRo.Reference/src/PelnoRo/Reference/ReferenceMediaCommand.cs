namespace PelnoRo.Reference;

using System.Text.Json;

/// <summary>
/// The owner's local grant tool (--data-root R --media-manage). The owner chooses at the console
/// one local folder and 1 to 32 PNG/JPEG files under it, sees the sample review and grants reads
/// with one explicit confirmation; revoking and showing the current grant are offered too.
/// Prompts and the review go to stderr; stdout carries only the final JSON object.
/// </summary>
public static class ReferenceMediaCommand
{
    private static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false
    };

    private static readonly JsonSerializerOptions Review = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    public static void Run(string root)
    {
        var catalog = new ReferenceMediaCatalog(ReferenceToolFiles.Open(root));
        var before = catalog.InspectOwner();
        Console.Error.WriteLine("PELNORO 参考工具 · 获准媒体 / Reference media grant");
        Console.Error.WriteLine("当前授权 / Current grant:");
        Console.Error.WriteLine(JsonSerializer.Serialize(before, Review));
        var action = Ask("选择操作 / Action [grant|revoke|show]: ");
        switch (action)
        {
            case "grant":
                Grant(catalog);
                break;
            case "revoke":
                // Only files that were readable lose access, so a second revoke affects none.
                var revoked = catalog.Revoke();
                Write("revoke", revoked, before.ReadEnabled ? before.ResourceCount : 0);
                break;
            case "show":
                Write("show", before, 0);
                break;
            default:
                throw new ReferenceMediaException(400, "media_action_invalid");
        }
    }

    private static void Grant(ReferenceMediaCatalog catalog)
    {
        var folder = Ask("本机文件夹完整路径 / Local folder (full path): ");
        var files = new List<MediaSelection>();
        while (true)
        {
            var relative = Ask($"文件 {files.Count + 1} 相对路径，空行结束 / Relative file, empty line to finish: ");
            if (relative.Length == 0)
            {
                break;
            }

            if (files.Count == ReferenceMediaCatalog.MaximumFiles)
            {
                throw new ReferenceMediaException(400, "media_selection_invalid");
            }

            var label = Ask("显示名称 / Label: ");
            var mediaType = Ask("类型 / Media type [image/png|image/jpeg]: ");
            files.Add(new MediaSelection(relative, label, mediaType));
        }

        var autoRefresh = Yes("原文件改变时每30秒自动刷新？/ Refresh changed files every 30 seconds? [y/N]: ");
        var publicIntent = Yes("打算日后公开？(本工具不公开发布) / Intend public use later? (never published here) [y/N]: ");
        var review = catalog.Review(folder, files.ToArray(), autoRefresh, publicIntent);
        Console.Error.WriteLine("样本核对 / Sample review (结构检查，未解码像素；内容审核未知):");
        Console.Error.WriteLine(JsonSerializer.Serialize(review, Review));
        var confirm = Ask($"输入 yes 授权以原参考工具凭据读取这 {review.Items.Length} 个文件 / Type yes to grant read access: ");
        if (confirm != "yes")
        {
            throw new ReferenceMediaException(409, "media_grant_not_confirmed");
        }

        var receipt = catalog.Confirm(review.PreviewHash, review.ExpectedRevision, true);
        Write("grant", receipt, receipt.ResourceCount);
    }

    private static string Ask(string prompt)
    {
        Console.Error.Write(prompt);
        // End of input means the owner left without choosing, which refuses the operation.
        return (Console.In.ReadLine() ?? throw new ReferenceMediaException(400, "media_selection_cancelled")).Trim();
    }

    private static bool Yes(string prompt)
    {
        return Ask(prompt) is "y" or "Y" or "yes";
    }

    private static void Write(string action, MediaGrantReceipt receipt, int affected)
    {
        Console.WriteLine(JsonSerializer.Serialize(new { action, grant = receipt, affected }, Wire));
    }
}
