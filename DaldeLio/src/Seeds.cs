/*
 * Builds the fixed starter catalogue of four service cards, each with identity fields, display
 * text, tags, declared inputs, outputs, limitations and an availability state. The argument b is a
 * base URL prefix, and only the first card uses it, to form its entry and source links. Each call
 * returns a new array of new Card objects, so a caller that edits the result does not change what
 * later calls return.
 */
namespace DaldeLio;

public static class Seeds {
    /// <summary>
    /// Only the first card has pricing (free, amount 0), an "api" entry and availability "unknown";
    /// the other three set no entry URL or pricing and are marked "paused". The links are plain
    /// concatenation, so a b ending in '/' gives "//api/services".
    /// </summary>
    public static Card[] Create(string b) => new[] {
        new Card { ServiceId = "directory-search", ProviderId = "site-operator", WorkId = "calbenix-directory", AuthorName = "Lorvano", Title = "开放黄页 · 公开查询接口", Summary = "按需求、类型和有效状态查询服务，取得同源的能力说明与使用入口。无需注册，不调用模型。", Description = "本站实际提供的只读服务。查询结果是公开声明与有效期内的状态，不代表平台担保，也不会自动安装或执行所返回的服务。支持 HTTP JSON 与两个只读 MCP 工具。", Category = "development", ProviderName = "本站运营者", ExecutionProvider = "本网站实例", Tags = ["公开查询", "HTTP JSON", "MCP"], RepresentativeQueries = ["查找可提供图像处理的服务", "find public services with clear inputs and pricing"], Inputs = ["关键词（最多 120 字）", "类别、状态、页码"], Outputs = ["最多 50 条候选与总数", "版本、状态有效期、价格说明和来源"], Limitations = ["只覆盖本站收录范围，不代表全网", "不替服务提供者接受任务或担保"], EntryKind = "api", EntryUrl = b + "/api/services", SourceUrl = b + "/about", DataPolicy = "仅处理公开查询条件。不要在查询词中输入密码、个人身份或私人任务全文。", Pricing = new() { Mode = "free", AmountMinor = 0, Unit = "查询", Includes = "限额内公开查询", Excludes = "被发现服务自己的收费" }, Availability = "unknown", AvailabilityNote = "可用性由本网站实例的运行状态确认。" },
        new Card { ServiceId = "syt-browser", ProviderId = "lorvano", WorkId = "syt-browser-next", AuthorName = "Lorvano", Title = "网页执行器 · 网页任务执行", Summary = "以可见浏览器承接网页操作任务，保留人工接管与结果核对。当前暂停接入，不接受远程订单。", Description = "作者已有本地浏览器项目。原 SYT／CYT 已改为网页执行器，正在独立重构。本轮只开发黄页，没有修改或启动网页执行器，也没有将私人 Codex、浏览器账号或电脑控制权开放给远端用户。", Category = "development", RuntimeKind = "persistent_identity", ProviderName = "Lorvano", ExecutionProvider = "作者选择的本地设备（未接入）", Tags = ["浏览器", "网页操作", "本地工具"], Inputs = ["后续由适配器明确任务与授权范围"], Outputs = ["后续由真实执行结果确定"], Limitations = ["双用户远程执行与隔离尚未验收", "当前无可调用入口，不接收账号和付款"], DataPolicy = "目前不接收任何客户文件或账号。未来的数据去向须在任务授权中明确。", Availability = "paused", AvailabilityNote = "原 SYT／CYT 已改为网页执行器，正在独立重构且暂不可用。这里仅保留项目资料。" },
        new Card { ServiceId = "original-image", ProviderId = "lorvano", WorkId = "original-image-repair", AuthorName = "Lorvano", Title = "原貌 · 参照图像修复", Summary = "探索修复多轮 AI 编辑带来的脏斑与质感退化，同时保留已经确认的修改。当前尚未开放服务。", Description = "这是一项已有研发方向的登记，不宣称当前能够达到任意母图、材质或结构的一致性要求。黄页不接收图片，也不会调用收费模型。", Category = "images", RuntimeKind = "task_isolated", ProviderName = "Lorvano", ExecutionProvider = "待作者确认", Tags = ["图像修复", "母图参考", "多轮编辑"], Inputs = ["母图、当前图及明确限制（尚未接入）"], Outputs = ["后续由适配器定义与验收"], Limitations = ["暂不提供上传、付款或修复执行", "能力说明不等于效果保证"], Availability = "paused", AvailabilityNote = "展示项目方向，服务适配与质量验收未完成。" },
        new Card { ServiceId = "pixel-game", ProviderId = "lorvano", WorkId = "pixel-collaboration", AuthorName = "Lorvano", Title = "像素涂鸦 · 共同画布", Summary = "多人在同一画布中共同参与的互动作品。公开房间入口尚未登记，当前不能从黄页直接进入游戏。", Description = "游戏应由自己的房间服务同步状态，公告站不会为每个玩家启动一台电脑，也不会传输每次落笔。多人容量、托管与收费尚待实际核验。", Category = "games", RuntimeKind = "shared_session", ProviderName = "Lorvano", ExecutionProvider = "游戏服务（尚未接入）", Tags = ["多人互动", "共同画布", "像素"], Inputs = ["未来由游戏提供的房间入口"], Outputs = ["多人共同参与的画布状态"], Limitations = ["当前无已确认公网房间", "多人性能和收入分成未在本轮测试"], Availability = "paused", AvailabilityNote = "登记已有作品，不冒充游戏已公开运营。" }
    };
}
