/*
 * Serves a self-contained tray status page whose embedded script drives everything through the
 * local API. On load it takes a token from the URL hash, or else from sessionStorage, and clears
 * the hash from the address bar. It posts that token to /api/local/bootstrap and gets back a
 * session token. Only after that does refresh() do anything: it fetches /api/local/status and
 * redraws the page, first at once and then every four seconds while the page is visible. Every
 * button posts to a /api/local endpoint with the bearer token and then calls refresh() again, so
 * the redrawn view always comes from fresh server state rather than a local guess.
 */
namespace CalbeNix.Node;

/// <summary>
/// Holds the tray status page and its matching security policy as compile-time constants. Both are
/// served as they are, with nothing substituted. Text that varies, such as account, site origin and
/// language, is filled in by the page's own script from the local API after load. The hard-coded
/// site links are only fallbacks until an account origin arrives.
/// </summary>
internal static class LocalTrayPage
{
    /// <summary>
    /// Sent with the page above and written to match it exactly. default-src 'none' blocks
    /// everything not listed. Inline script and style must be allowed because the page has no
    /// external files; if any script or stylesheet moves to its own URL, script-src or style-src
    /// needs 'self' as well. connect-src 'self' limits fetch to the serving origin, which is why
    /// every api() path is relative. The site links in the footer are navigations in a new tab and
    /// are not governed by connect-src. img-src allows data: URIs; the brand mark is inline SVG
    /// markup and is not an image load. form-action 'none' means the email forms can only work
    /// through their script handlers, which call preventDefault, so if script fails they cannot
    /// post anywhere. frame-ancestors only takes effect when the policy is sent as a response
    /// header, not from a meta tag.
    /// </summary>
    internal const string ContentSecurityPolicy =
        "default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src 'self'; " +
        "img-src 'self' data:; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";

    /// <summary>
    /// A C# raw string literal, so the CSS and script braces and quotes need no escaping, and with
    /// no $ prefix nothing is interpolated. The closing delimiter sits at column 0, so no leading
    /// whitespace is stripped from the content. In the script, render() picks the status line in
    /// this order: pending approvals first, then master switch on with wss_online, then master
    /// switch on alone, then paused. Sign-out is enabled only with an account, the master switch
    /// off, and no local_http_readonly capability that is approved or revoke-pending. Each render
    /// rebuilds the approval list but reopens any details panel whose pending id was open before.
    /// </summary>
    internal const string Html = """
<!doctype html>
<html lang="zh-CN">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<title>PELNORO Local</title>
<style>
  *, *::before, *::after { box-sizing: border-box; }
  :root {
    color-scheme: light dark;
    --bg: #EEF1F6;
    --card: rgba(255, 255, 255, 0.78);
    --card-border: rgba(255, 255, 255, 0.92);
    --card-outer: rgba(15, 23, 42, 0.08);
    --subtle: rgba(17, 20, 24, 0.055);
    --subtle-hover: rgba(17, 20, 24, 0.095);
    --line: rgba(17, 20, 24, 0.09);
    --ink: #141518;
    --ink-2: #4B505C;
    --ink-3: #7A808E;
    --cta-bg: #141518;
    --cta-fg: #FFFFFF;
    --green: #34C759;
    --blue: #0A84FF;
    --amber: #FF9F0A;
    --red: #FF3B30;
    --switch-off: rgba(120, 120, 128, 0.28);
    --shadow: 0 14px 36px rgba(15, 23, 42, 0.12), 0 2px 6px rgba(15, 23, 42, 0.05);
  }
  html[data-theme="dark"] {
    --bg: #111216;
    --card: rgba(34, 37, 45, 0.78);
    --card-border: rgba(255, 255, 255, 0.16);
    --card-outer: rgba(0, 0, 0, 0.55);
    --subtle: rgba(255, 255, 255, 0.075);
    --subtle-hover: rgba(255, 255, 255, 0.13);
    --line: rgba(255, 255, 255, 0.11);
    --ink: #F5F6FA;
    --ink-2: #B8BECB;
    --ink-3: #808796;
    --cta-bg: #F5F6FA;
    --cta-fg: #111216;
    --switch-off: rgba(120, 120, 128, 0.42);
    --shadow: 0 18px 42px rgba(0, 0, 0, 0.55), 0 2px 8px rgba(0, 0, 0, 0.35);
  }
  html, body {
    margin: 0;
    padding: 0;
    min-height: 100%;
    background: radial-gradient(circle at 20% 0%, rgba(10, 132, 255, 0.09), transparent 55%), var(--bg);
    color: var(--ink);
    font-family: -apple-system, BlinkMacSystemFont, "SF Pro Text", "PingFang SC", "Segoe UI", "Microsoft YaHei", sans-serif;
    -webkit-font-smoothing: antialiased;
    font-size: 13px;
    line-height: 1.45;
  }
  [hidden] { display: none !important; }
  .shell {
    width: 100%;
    max-width: 360px;
    margin: 0 auto;
    padding: 12px;
    display: flex;
    flex-direction: column;
    gap: 10px;
  }
  .glass {
    background: var(--card);
    -webkit-backdrop-filter: blur(22px) saturate(180%);
    backdrop-filter: blur(22px) saturate(180%);
    border: 1px solid var(--card-border);
    box-shadow: var(--shadow), 0 0 0 0.5px var(--card-outer);
    border-radius: 20px;
    padding: 13px 14px;
  }
  .top-row {
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 10px;
  }
  .brand {
    display: flex;
    align-items: center;
    gap: 9px;
    min-width: 0;
    flex: 1;
  }
  .brand > div { min-width: 0; flex: 1; }
  .brand-mark {
    width: 28px;
    height: 28px;
    border-radius: 9px;
    background: var(--cta-bg);
    color: var(--cta-fg);
    display: inline-flex;
    align-items: center;
    justify-content: center;
    flex-shrink: 0;
  }
  .brand-mark svg { width: 16px; height: 16px; fill: none; stroke: currentColor; stroke-width: 2.2; stroke-linecap: round; stroke-linejoin: round; }
  .brand-title {
    font-size: 14px;
    font-weight: 600;
    letter-spacing: -0.015em;
    line-height: 1.2;
  }
  .brand-sub {
    font-size: 11px;
    color: var(--ink-3);
    overflow: hidden;
    text-overflow: ellipsis;
    white-space: nowrap;
    max-width: 100%;
  }
  .top-controls {
    display: flex;
    align-items: center;
    gap: 8px;
    flex-shrink: 0;
  }
  .mini-icon {
    width: 26px;
    height: 26px;
    border: 0;
    border-radius: 50%;
    background: var(--subtle);
    color: var(--ink-2);
    font: 600 10.5px/1 inherit;
    cursor: pointer;
    display: inline-flex;
    align-items: center;
    justify-content: center;
  }
  .mini-icon:hover { background: var(--subtle-hover); color: var(--ink); }

  /* Apple Switch */
  .switch {
    position: relative;
    width: 46px;
    height: 27px;
    border: 0;
    border-radius: 999px;
    background: var(--switch-off);
    cursor: pointer;
    padding: 0;
    flex-shrink: 0;
    transition: background 0.2s ease;
  }
  .switch::after {
    content: "";
    position: absolute;
    top: 2px;
    left: 2px;
    width: 23px;
    height: 23px;
    border-radius: 50%;
    background: #FFFFFF;
    box-shadow: 0 2px 5px rgba(0, 0, 0, 0.22);
    transition: transform 0.2s cubic-bezier(0.22, 1, 0.36, 1);
  }
  .switch[aria-checked="true"] { background: var(--green); }
  .switch[aria-checked="true"]::after { transform: translateX(19px); }
  .switch:disabled { opacity: 0.45; cursor: default; }
  .switch-sm { width: 38px; height: 22px; }
  .switch-sm::after { width: 18px; height: 18px; }
  .switch-sm[aria-checked="true"]::after { transform: translateX(16px); }

  .status-strip {
    margin-top: 11px;
    padding-top: 10px;
    border-top: 1px solid var(--line);
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 8px;
    font-size: 12px;
    color: var(--ink-2);
  }
  .status-left {
    display: flex;
    align-items: center;
    gap: 8px;
    min-width: 0;
  }
  .dot {
    width: 8px;
    height: 8px;
    border-radius: 50%;
    background: var(--ink-3);
    flex-shrink: 0;
  }
  .dot[data-state="online"] { background: var(--green); box-shadow: 0 0 0 3px rgba(52, 199, 89, 0.18); }
  .dot[data-state="pending"] { background: var(--blue); box-shadow: 0 0 0 3px rgba(10, 132, 255, 0.20); }
  .dot[data-state="paused"] { background: var(--ink-3); }

  .section-label {
    margin: 0 0 8px;
    font-size: 11px;
    font-weight: 600;
    color: var(--ink-3);
    letter-spacing: 0.02em;
    display: flex;
    align-items: center;
    justify-content: space-between;
  }

  /* Pending Approval Card — 3 human-readable lines + foldable technical details */
  .approval-card {
    border: 1px solid rgba(10, 132, 255, 0.32);
    background: linear-gradient(160deg, rgba(10, 132, 255, 0.08), transparent 70%), var(--card);
  }
  .approval-item {
    display: flex;
    flex-direction: column;
    gap: 8px;
  }
  .approval-item + .approval-item {
    margin-top: 10px;
    padding-top: 10px;
    border-top: 1px solid var(--line);
  }
  .approval-head {
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 8px;
  }
  .approval-title { font-size: 13.5px; font-weight: 600; }
  .chip {
    display: inline-flex;
    align-items: center;
    padding: 2px 8px;
    border-radius: 999px;
    background: var(--subtle);
    color: var(--ink-2);
    font-size: 10.5px;
    font-weight: 500;
    white-space: nowrap;
  }
  .approval-meta {
    margin: 0;
    font-size: 12px;
    color: var(--ink-2);
    overflow-wrap: anywhere;
  }
  .btn-row {
    display: flex;
    align-items: center;
    gap: 8px;
  }
  .btn-primary, .btn-ghost, .btn-danger-text {
    border-radius: 999px;
    font: 500 12px/1 inherit;
    cursor: pointer;
    white-space: nowrap;
    transition: opacity 0.15s ease, background 0.15s ease;
  }
  .btn-primary {
    flex: 1;
    height: 32px;
    padding: 0 14px;
    border: 0;
    background: var(--cta-bg);
    color: var(--cta-fg);
  }
  .btn-primary:hover { opacity: 0.88; }
  .btn-primary:disabled, .btn-ghost:disabled { opacity: 0.45; cursor: default; }
  .btn-ghost {
    height: 32px;
    padding: 0 13px;
    border: 1px solid var(--line);
    background: var(--subtle);
    color: var(--ink);
  }
  .btn-ghost:hover { background: var(--subtle-hover); }
  .btn-danger-text {
    border: 0;
    background: transparent;
    color: var(--ink-3);
    padding: 4px 6px;
    font-size: 11px;
  }
  .btn-danger-text:hover { color: var(--red); }

  details.audit-details {
    font-size: 11.5px;
    color: var(--ink-2);
  }
  details.audit-details summary {
    cursor: pointer;
    color: var(--ink-3);
    user-select: none;
    list-style: none;
  }
  details.audit-details summary::-webkit-details-marker { display: none; }
  .detail-grid {
    margin-top: 7px;
    padding: 8px 10px;
    border-radius: 12px;
    background: var(--subtle);
    font-size: 11px;
    display: flex;
    flex-direction: column;
    gap: 4px;
    overflow-wrap: anywhere;
  }
  .detail-grid code { font-family: ui-monospace, SFMono-Regular, Consolas, monospace; font-size: 10.5px; }

  /* Capability List */
  .cap-list {
    display: flex;
    flex-direction: column;
    gap: 8px;
    max-height: 220px;
    overflow-y: auto;
  }
  .cap-row {
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 8px;
    padding: 8px 10px;
    border-radius: 14px;
    background: var(--subtle);
  }
  .cap-main { min-width: 0; flex: 1; }
  .cap-name {
    font-size: 12.5px;
    font-weight: 500;
    display: flex;
    align-items: center;
    gap: 6px;
  }
  .cap-sub {
    margin-top: 2px;
    font-size: 11px;
    color: var(--ink-3);
    overflow: hidden;
    text-overflow: ellipsis;
    white-space: nowrap;
  }
  .cap-actions {
    display: flex;
    align-items: center;
    gap: 4px;
    flex-shrink: 0;
  }
  .empty-hint {
    margin: 0;
    font-size: 12px;
    color: var(--ink-3);
    line-height: 1.5;
  }

  /* Inline Drawers (Connect AI / Account Login) */
  .tabs {
    display: flex;
    flex-wrap: wrap;
    gap: 4px;
    margin-bottom: 8px;
  }
  .tab-btn {
    border: 1px solid var(--line);
    border-radius: 999px;
    background: var(--subtle);
    color: var(--ink-2);
    padding: 4px 9px;
    font: 500 11px/1.2 inherit;
    cursor: pointer;
  }
  .tab-btn[aria-selected="true"] {
    background: var(--cta-bg);
    color: var(--cta-fg);
    border-color: transparent;
  }
  .code-box {
    margin: 0 0 8px;
    padding: 9px 10px;
    border-radius: 12px;
    background: var(--subtle);
    font: 11px/1.45 ui-monospace, SFMono-Regular, Consolas, monospace;
    color: var(--ink);
    max-height: 132px;
    overflow: auto;
    white-space: pre-wrap;
    overflow-wrap: anywhere;
  }
  .field {
    width: 100%;
    height: 34px;
    padding: 0 12px;
    border: 1px solid var(--line);
    border-radius: 12px;
    background: var(--subtle);
    color: var(--ink);
    font: inherit;
    font-size: 12.5px;
    outline: none;
    margin-bottom: 8px;
  }
  .field:focus { border-color: var(--ink); }

  .footer-bar {
    display: flex;
    align-items: center;
    justify-content: space-between;
    gap: 8px;
    padding: 2px 4px;
  }
  .foot-link {
    border: 0;
    background: transparent;
    color: var(--ink-2);
    font: 500 12px/1 inherit;
    padding: 6px 8px;
    border-radius: 999px;
    cursor: pointer;
    text-decoration: none;
  }
  .foot-link:hover { background: var(--subtle); color: var(--ink); }
  .toast {
    position: fixed;
    left: 50%;
    bottom: 12px;
    transform: translateX(-50%);
    padding: 6px 14px;
    border-radius: 999px;
    background: var(--cta-bg);
    color: var(--cta-fg);
    font-size: 11.5px;
    font-weight: 500;
    box-shadow: 0 8px 22px rgba(0, 0, 0, 0.25);
    z-index: 20;
    max-width: calc(100% - 24px);
    text-align: center;
  }
</style>
</head>
<body>
<main class="shell" data-tray-app>
  <section class="glass">
    <div class="top-row">
      <div class="brand">
        <span class="brand-mark" aria-hidden="true">
          <svg viewBox="0 0 24 24"><path d="M5 18V6l6.5 12V6M15 6l4 12 4-12"/></svg>
        </span>
        <div>
          <div class="brand-title">PELNORO Local</div>
          <div class="brand-sub" data-account-line>正在连接本机状态…</div>
        </div>
      </div>
      <div class="top-controls">
        <button type="button" class="mini-icon" data-lang-btn title="中文 / EN">EN</button>
        <button type="button" class="mini-icon" data-theme-btn title="浅色 / 深色">◐</button>
        <button type="button" class="switch" role="switch" aria-checked="false" data-master-switch aria-label="对外开放总开关"></button>
      </div>
    </div>
    <div class="status-strip">
      <div class="status-left">
        <span class="dot" data-status-dot data-state="paused"></span>
        <span data-status-text>已暂停 · 不接收外部请求</span>
      </div>
      <button type="button" class="btn-danger-text" data-auth-toggle>登录</button>
    </div>
  </section>

  <section class="glass approval-card" data-approval-section hidden>
    <p class="section-label">
      <span data-i18n-approval-head>待你确认的能力挂载</span>
      <span class="chip" data-approval-count>0</span>
    </p>
    <div data-approval-list></div>
  </section>

  <section class="glass" data-login-drawer hidden>
    <p class="section-label"><span data-i18n-login-head>绑定本机 L1 账号</span></p>
    <form data-email-begin-form>
      <input class="field" type="email" required placeholder="输入你的常用邮箱" data-email-input>
      <div class="btn-row">
        <button type="submit" class="btn-primary" data-email-send-btn>发送验证码</button>
        <button type="button" class="btn-ghost" data-login-cancel>取消</button>
      </div>
    </form>
    <form data-email-complete-form hidden>
      <input class="field" type="text" inputmode="numeric" maxlength="6" required placeholder="输入 6 位邮箱验证码" data-code-input>
      <div class="btn-row">
        <button type="submit" class="btn-primary" data-email-verify-btn>完成绑定</button>
        <button type="button" class="btn-ghost" data-login-back>重填邮箱</button>
      </div>
    </form>
  </section>

  <section class="glass" data-caps-section>
    <p class="section-label">
      <span data-i18n-caps-head>已挂载能力</span>
      <span class="chip" data-caps-count>0</span>
    </p>
    <div class="cap-list" data-caps-list></div>
  </section>

  <section class="glass" data-connect-drawer hidden>
    <p class="section-label">
      <span data-i18n-connect-head>连接我的桌面 AI</span>
      <button type="button" class="btn-danger-text" data-connect-close>收起</button>
    </p>
    <div class="tabs" role="tablist" data-client-tabs>
      <button type="button" class="tab-btn" role="tab" data-client="doubao" aria-selected="true">豆包电脑版</button>
      <button type="button" class="tab-btn" role="tab" data-client="claude" aria-selected="false">Claude</button>
      <button type="button" class="tab-btn" role="tab" data-client="codex" aria-selected="false">ChatGPT·Codex</button>
      <button type="button" class="tab-btn" role="tab" data-client="hermes" aria-selected="false">Hermes</button>
      <button type="button" class="tab-btn" role="tab" data-client="cursor" aria-selected="false">Cursor</button>
    </div>
    <p class="empty-hint" data-client-hint style="margin-bottom:6px;"></p>
    <pre class="code-box" data-client-snippet></pre>
    <div class="btn-row">
      <button type="button" class="btn-primary" data-copy-snippet>复制配置</button>
      <button type="button" class="btn-ghost" data-open-skills>Skill 文件夹</button>
    </div>
  </section>

  <footer class="footer-bar">
    <button type="button" class="foot-link" data-connect-toggle>连接我的 AI</button>
    <a class="foot-link" href="https://pelnoro.com/zh/space?tab=needs#focus-messages" target="_blank" rel="noopener" data-inbox-link>信箱 ↗</a>
    <a class="foot-link" href="https://pelnoro.com" target="_blank" rel="noopener" data-web-link>网页 ↗</a>
  </footer>
</main>
<div class="toast" data-toast hidden role="status" aria-live="polite"></div>

<script>
(() => {
  const qs = s => document.querySelector(s);
  const el = (tag, cls, text) => {
    const n = document.createElement(tag);
    if (cls) n.className = cls;
    if (text !== undefined) n.textContent = text;
    return n;
  };
  let lang = (navigator.language || '').toLowerCase().startsWith('en') ? 'en' : 'zh';
  const say = (zh, en) => lang === 'en' ? en : zh;
  let sessionToken = null;
  let state = null;
  let configs = null;
  let activeClient = 'doubao';
  let loginEmail = '';
  let loginChallenge = '';
  let toastTimer = 0;

  const masterSwitch = qs('[data-master-switch]');
  const accountLine = qs('[data-account-line]');
  const statusDot = qs('[data-status-dot]');
  const statusText = qs('[data-status-text]');
  const authToggle = qs('[data-auth-toggle]');
  const approvalSection = qs('[data-approval-section]');
  const approvalCount = qs('[data-approval-count]');
  const approvalList = qs('[data-approval-list]');
  const capsCount = qs('[data-caps-count]');
  const capsList = qs('[data-caps-list]');
  const loginDrawer = qs('[data-login-drawer]');
  const emailBeginForm = qs('[data-email-begin-form]');
  const emailCompleteForm = qs('[data-email-complete-form]');
  const emailInput = qs('[data-email-input]');
  const codeInput = qs('[data-code-input]');
  const connectDrawer = qs('[data-connect-drawer]');
  const clientHint = qs('[data-client-hint]');
  const clientSnippet = qs('[data-client-snippet]');
  const toastEl = qs('[data-toast]');

  function toast(msg) {
    toastEl.textContent = msg;
    toastEl.hidden = false;
    clearTimeout(toastTimer);
    toastTimer = setTimeout(() => { toastEl.hidden = true; }, 2400);
  }

  function applyTheme(dark) {
    document.documentElement.dataset.theme = dark ? 'dark' : 'light';
  }
  applyTheme(window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches);
  qs('[data-theme-btn]').addEventListener('click', () => {
    applyTheme(document.documentElement.dataset.theme !== 'dark');
  });

  function syncStaticLabels() {
    qs('[data-lang-btn]').textContent = lang === 'en' ? '中' : 'EN';
    qs('[data-i18n-approval-head]').textContent = say('待你确认的能力挂载', 'Pending Approval');
    qs('[data-i18n-login-head]').textContent = say('绑定本机 L1 账号', 'Sign in to PELNORO');
    qs('[data-i18n-caps-head]').textContent = say('已挂载能力', 'Capabilities');
    qs('[data-i18n-connect-head]').textContent = say('连接我的桌面 AI', 'Connect Desktop AI');
    qs('[data-connect-toggle]').textContent = say('连接我的 AI', 'Connect AI');
    qs('[data-connect-close]').textContent = say('收起', 'Hide');
    qs('[data-copy-snippet]').textContent = say('复制配置', 'Copy Config');
    qs('[data-open-skills]').textContent = say('Skill 文件夹', 'Skills Folder');
    qs('[data-inbox-link]').textContent = say('信箱 ↗', 'Inbox ↗');
    qs('[data-web-link]').textContent = say('网页 ↗', 'Web ↗');
    const siteBase = (state?.account?.origin || 'https://pelnoro.com').replace(/\/$/, '');
    qs('[data-inbox-link]').href = siteBase + (lang === 'en' ? '/en/space?tab=needs#focus-messages' : '/zh/space?tab=needs#focus-messages');
    qs('[data-web-link]').href = siteBase;
    emailInput.placeholder = say('输入你的常用邮箱', 'Enter your email address');
    codeInput.placeholder = say('输入 6 位邮箱验证码', '6-digit email code');
    qs('[data-email-send-btn]').textContent = say('发送验证码', 'Send Code');
    qs('[data-email-verify-btn]').textContent = say('完成绑定', 'Verify & Bind');
    qs('[data-login-cancel]').textContent = say('取消', 'Cancel');
    qs('[data-login-back]').textContent = say('重填邮箱', 'Back');
    render();
    renderClientSnippet();
  }
  qs('[data-lang-btn]').addEventListener('click', () => { lang = lang === 'en' ? 'zh' : 'en'; syncStaticLabels(); });

  async function api(path, method = 'GET', body = null) {
    const headers = {};
    if (sessionToken) headers['Authorization'] = 'Bearer ' + sessionToken;
    if (body !== null) headers['Content-Type'] = 'application/json';
    const res = await fetch(path, {
      method,
      headers,
      body: body !== null ? JSON.stringify(body) : undefined,
      credentials: 'omit',
      cache: 'no-store'
    });
    const data = await res.json().catch(() => ({}));
    if (!res.ok) throw new Error(data.error || ('http_' + res.status));
    return data;
  }

  async function refresh() {
    if (!sessionToken) return;
    try {
      state = await api('/api/local/status');
      render();
    } catch (err) {
      statusDot.dataset.state = 'paused';
      statusText.textContent = say('会话已过期，请重新从托盘打开', 'Session expired — reopen from tray');
    }
  }

  function render() {
    if (!state) return;
    const acct = state.account;
    const pending = Array.isArray(state.pending_approval) ? state.pending_approval : [];
    const caps = (Array.isArray(state.capabilities) ? state.capabilities : []).filter(c => c.approval_state !== 'pending_approval');
    const connMap = new Map((state.connections || []).map(c => [c.id, c.state]));
    const activeCount = caps.filter(c => c.approval_state === 'approved' && c.enabled).length;

    masterSwitch.setAttribute('aria-checked', String(Boolean(state.master_enabled)));
    accountLine.textContent = acct ? `${acct.account_id} · L1` : say('未绑定账号 · 仅本地模式', 'Not signed in · local only');
    const hasActiveRemote = caps.some(c => c.slot === 'local_http_readonly' && (c.approval_state === 'approved' || c.revoke_pending));
    const canSignOut = Boolean(acct) && !state.master_enabled && !hasActiveRemote;
    authToggle.textContent = acct ? (canSignOut ? say('退出账号', 'Sign out') : say('已绑定', 'Signed in')) : say('登录', 'Sign in');
    authToggle.disabled = Boolean(acct) && !canSignOut;
    authToggle.title = Boolean(acct) && !canSignOut ? say('请先关闭总开关并撤销活跃本地能力后再退出账号', 'Pause master switch and revoke active local capabilities before signing out') : '';
    const siteBase = (acct?.origin || 'https://pelnoro.com').replace(/\/$/, '');
    qs('[data-inbox-link]').href = siteBase + (lang === 'en' ? '/en/space?tab=needs#focus-messages' : '/zh/space?tab=needs#focus-messages');
    qs('[data-web-link]').href = siteBase;

    if (pending.length > 0) {
      statusDot.dataset.state = 'pending';
      statusText.textContent = say(`有 ${pending.length} 项能力申请待你确认`, `${pending.length} capability awaiting approval`);
    } else if (state.master_enabled && state.wss_online) {
      statusDot.dataset.state = 'online';
      statusText.textContent = say(`已在线 · ${activeCount} 项能力开放中`, `Online · ${activeCount} active`);
    } else if (state.master_enabled) {
      statusDot.dataset.state = 'online';
      statusText.textContent = say(`总开关已开 · ${activeCount} 项能力就绪`, `Ready · ${activeCount} enabled`);
    } else {
      statusDot.dataset.state = 'paused';
      statusText.textContent = say('已暂停 · 不接收外部请求', 'Paused · no external traffic');
    }

    // Pending approvals
    approvalSection.hidden = pending.length === 0;
    approvalCount.textContent = String(pending.length);
    const openIds = new Set(Array.from(approvalList.querySelectorAll('details[open]'), d => d.closest('[data-pending-id]')?.dataset.pendingId));
    approvalList.replaceChildren();
    for (const item of pending) {
      const p = item.proposal || {};
      const box = el('div', 'approval-item');
      box.dataset.pendingId = item.id;
      const head = el('div', 'approval-head');
      const httpMethod = String(p.http_method || 'GET').toUpperCase() === 'POST' ? 'POST' : 'GET';
      const slotChip = item.slot === 'inbox_negotiation'
        ? say('站内接洽', 'Inbox')
        : (httpMethod === 'POST' ? say('只读试用 · POST', 'Read-only POST') : say('只读查询 · GET', 'Read-only GET'));
      head.append(
        el('span', 'approval-title', p.title || p.action_name || item.id),
        el('span', 'chip', slotChip)
      );
      const scopeText = item.slot === 'inbox_negotiation'
        ? say('仅接收站内接洽，回复须由你确认', 'Exploratory inbox only — you confirm replies')
        : say(`仅访问本机 ${httpMethod} ${p.target_url || '127.0.0.1'}（只读 ≤64 KiB）· 上限 ${p.max_calls || 1} 次`, `Local ${httpMethod} ${p.target_url || '127.0.0.1'} (read-only <=64 KiB) · limit ${p.max_calls || 1}`);
      const meta = el('p', 'approval-meta', scopeText);

      const det = el('details', 'audit-details');
      det.open = openIds.has(String(item.id));
      det.append(el('summary', '', say('查看详情 ▾', 'Details ▾')));
      const grid = el('div', 'detail-grid');
      grid.append(
        el('div', '', `${say('动作', 'Action')}: ${p.action_name || '-'}`),
        el('div', '', `${say('方法 / 目标', 'Target')}: ${httpMethod} ${p.target_url || 'N/A'}`),
        el('div', '', `${say('允许调用方', 'Caller')}: ${p.buyer_account_id === '*' ? say('任意已登录 L1 账号', 'Any L1 account') : (p.buyer_account_id || '-')}`),
        el('div', '', `${say('超时 / 有效期', 'Timeout / TTL')}: ${p.timeout_seconds || 10}s / ${p.task_ttl_seconds || 60}s`),
        el('div', '', `${say('策略摘要', 'Policy SHA')}: ${(item.policy_digest || '').slice(0, 16)}…`)
      );
      if (p.trial_summary) {
        grid.append(el('div', '', `${say('试用说明', 'Trial scope')}: ${p.trial_summary}`));
      }
      det.append(grid);

      const btns = el('div', 'btn-row');
      const okBtn = el('button', 'btn-primary', say('允许挂载', 'Approve'));
      okBtn.type = 'button';
      okBtn.dataset.approveBtn = item.id;
      okBtn.addEventListener('click', async () => {
        okBtn.disabled = true;
        try {
          await api(`/api/local/capabilities/${encodeURIComponent(item.id)}/approve`, 'POST', { expected_policy_digest: item.policy_digest });
          toast(say('已允许挂载', 'Capability approved'));
          await refresh();
        } catch (err) {
          toast(say('批准未完成：', 'Approval failed: ') + err.message);
        } finally { okBtn.disabled = false; }
      });
      const noBtn = el('button', 'btn-ghost', say('拒绝', 'Reject'));
      noBtn.type = 'button';
      noBtn.dataset.rejectBtn = item.id;
      noBtn.addEventListener('click', async () => {
        noBtn.disabled = true;
        try {
          await api(`/api/local/capabilities/${encodeURIComponent(item.id)}/reject`, 'POST', {});
          toast(say('已拒绝该申请', 'Proposal rejected'));
          await refresh();
        } catch (err) {
          toast(err.message);
        } finally { noBtn.disabled = false; }
      });
      btns.append(okBtn, noBtn);
      box.append(head, meta, det, btns);
      approvalList.append(box);
    }

    // Approved / existing capabilities
    capsCount.textContent = String(caps.length);
    capsList.replaceChildren();
    if (!caps.length) {
      capsList.append(el('p', 'empty-hint', say(
        '还没有挂载能力。点下方「连接我的 AI」，让豆包、ChatGPT、Hermes 或 Claude 帮你把业务接进来。',
        'No capabilities yet. Click "Connect AI" below and let your desktop agent propose a read-only capability.'
      )));
    } else {
      for (const item of caps) {
        const p = item.proposal || {};
        const row = el('div', 'cap-row');
        row.dataset.capId = item.id;
        const main = el('div', 'cap-main');
        const name = el('div', 'cap-name');
        const d = el('span', 'dot');
        const linkState = connMap.get(item.id);
        d.dataset.state = (state.master_enabled && item.approval_state === 'approved' && item.enabled && (item.slot === 'inbox_negotiation' || linkState === 'online')) ? 'online' : 'paused';
        name.append(d, el('span', '', p.title || p.action_name || item.id));
        const capMethod = String(p.http_method || 'GET').toUpperCase() === 'POST' ? 'POST' : 'GET';
        const stateText = item.approval_state === 'revoked' ? say('已撤销', 'Revoked')
          : item.approval_state === 'rejected' ? say('已拒绝', 'Rejected')
          : item.slot === 'inbox_negotiation' ? say('站内接洽', 'Inbox')
          : `${capMethod} · ${item.calls_used || 0}/${p.max_calls || 1} · ${linkState || 'offline'}`;
        main.append(name, el('div', 'cap-sub', stateText));

        const acts = el('div', 'cap-actions');
        if (item.approval_state === 'approved') {
          const sw = el('button', 'switch switch-sm');
          sw.type = 'button';
          sw.setAttribute('role', 'switch');
          sw.setAttribute('aria-checked', String(Boolean(item.enabled)));
          sw.dataset.capToggle = item.id;
          sw.addEventListener('click', async () => {
            sw.disabled = true;
            try {
              await api(`/api/local/capabilities/${encodeURIComponent(item.id)}/toggle`, 'POST', { enabled: !item.enabled });
              await refresh();
            } catch (err) { toast(err.message); } finally { sw.disabled = false; }
          });
          const rev = el('button', 'btn-danger-text', say('撤销', 'Revoke'));
          rev.type = 'button';
          rev.dataset.capRevoke = item.id;
          rev.addEventListener('click', async () => {
            rev.disabled = true;
            try {
              await api(`/api/local/capabilities/${encodeURIComponent(item.id)}/revoke`, 'POST', {});
              toast(say('已撤销授权并断开连接', 'Revoked and disconnected'));
              await refresh();
            } catch (err) { toast(err.message); } finally { rev.disabled = false; }
          });
          acts.append(sw, rev);
        }
        row.append(main, acts);
        capsList.append(row);
      }
    }
  }

  function renderClientSnippet() {
    if (!configs) return;
    for (const b of document.querySelectorAll('[data-client]')) {
      b.setAttribute('aria-selected', String(b.dataset.client === activeClient));
    }
    if (activeClient === 'doubao') {
      clientHint.textContent = say(
        '在豆包电脑版「技能·连接器·伙伴 → 添加自定义连接器（本地命令 Stdio）」粘贴配置，并把安装包里的 skills/pelnoro-local 文件夹拖入「我的技能」。',
        'Add a custom Stdio connector in Doubao Desktop and drop skills/pelnoro-local into My Skills.'
      );
      clientSnippet.textContent = JSON.stringify(configs.doubao?.json || configs.doubao, null, 2);
    } else if (activeClient === 'claude') {
      clientHint.textContent = say('粘贴到 Claude Desktop 的 claude_desktop_config.json。', 'Paste into Claude Desktop claude_desktop_config.json.');
      clientSnippet.textContent = JSON.stringify(configs.claude_desktop, null, 2);
    } else if (activeClient === 'codex') {
      clientHint.textContent = say('粘贴到 ChatGPT / Codex 的 config.toml。', 'Paste into ChatGPT / Codex config.toml.');
      clientSnippet.textContent = configs.codex_config_toml || '';
    } else if (activeClient === 'hermes') {
      clientHint.textContent = say('粘贴到 ~/.hermes/config.yaml。', 'Paste into ~/.hermes/config.yaml.');
      clientSnippet.textContent = configs.hermes_config_yaml || '';
    } else {
      clientHint.textContent = say('粘贴到 Cursor MCP 配置（.cursor/mcp.json）。', 'Paste into Cursor .cursor/mcp.json.');
      clientSnippet.textContent = JSON.stringify(configs.cursor, null, 2);
    }
  }

  masterSwitch.addEventListener('click', async () => {
    if (!state) return;
    masterSwitch.disabled = true;
    try {
      const next = !state.master_enabled;
      await api('/api/local/master', 'POST', { enabled: next });
      toast(next ? say('对外开放已开启', 'Bridge enabled') : say('已暂停并断开外部连接', 'Paused & disconnected'));
      await refresh();
    } catch (err) { toast(err.message); } finally { masterSwitch.disabled = false; }
  });

  authToggle.addEventListener('click', async () => {
    if (state?.account) {
      authToggle.disabled = true;
      try {
        await api('/api/local/account/sign-out', 'POST', {});
        toast(say('已退出本机账号绑定', 'Signed out locally'));
        await refresh();
      } catch (err) {
        toast(say('无法退出：', 'Cannot sign out: ') + err.message);
      } finally { authToggle.disabled = false; }
      return;
    }
    loginDrawer.hidden = !loginDrawer.hidden;
    if (!loginDrawer.hidden) {
      emailBeginForm.hidden = false;
      emailCompleteForm.hidden = true;
      emailInput.focus();
    }
  });
  qs('[data-login-cancel]').addEventListener('click', () => { loginDrawer.hidden = true; });
  qs('[data-login-back]').addEventListener('click', () => { emailBeginForm.hidden = false; emailCompleteForm.hidden = true; });

  emailBeginForm.addEventListener('submit', async e => {
    e.preventDefault();
    const email = emailInput.value.trim();
    if (!email) return;
    const btn = qs('[data-email-send-btn]');
    btn.disabled = true;
    try {
      const res = await api('/api/local/account/email/begin', 'POST', { email });
      loginEmail = email;
      loginChallenge = res.challenge_id;
      emailBeginForm.hidden = true;
      emailCompleteForm.hidden = false;
      codeInput.value = '';
      codeInput.focus();
      toast(say('验证码已发送至邮箱', 'Code sent to email'));
    } catch (err) {
      toast(say('发送失败：', 'Send failed: ') + err.message);
    } finally { btn.disabled = false; }
  });

  emailCompleteForm.addEventListener('submit', async e => {
    e.preventDefault();
    const code = codeInput.value.trim();
    if (!code) return;
    const btn = qs('[data-email-verify-btn]');
    btn.disabled = true;
    try {
      await api('/api/local/account/email/complete', 'POST', { email: loginEmail, challenge_id: loginChallenge, code });
      loginDrawer.hidden = true;
      toast(say('本机 L1 账号绑定成功', 'L1 account bound'));
      await refresh();
    } catch (err) {
      toast(say('验证失败：', 'Verification failed: ') + err.message);
    } finally { btn.disabled = false; }
  });

  qs('[data-connect-toggle]').addEventListener('click', async () => {
    connectDrawer.hidden = !connectDrawer.hidden;
    if (!connectDrawer.hidden && !configs) {
      try {
        configs = await api('/api/local/client-configs');
        renderClientSnippet();
      } catch (err) { toast(err.message); }
    }
  });
  qs('[data-connect-close]').addEventListener('click', () => { connectDrawer.hidden = true; });
  for (const b of document.querySelectorAll('[data-client]')) {
    b.addEventListener('click', () => { activeClient = b.dataset.client; renderClientSnippet(); });
  }
  qs('[data-copy-snippet]').addEventListener('click', async () => {
    try {
      await navigator.clipboard.writeText(clientSnippet.textContent || '');
      toast(say('配置已复制', 'Config copied'));
    } catch {
      toast(say('请手动选中复制上方配置', 'Select and copy the snippet above'));
    }
  });
  qs('[data-open-skills]').addEventListener('click', async () => {
    try {
      const res = await api('/api/local/open-skills-folder', 'POST', {});
      toast(res.opened ? say('已打开 skills/pelnoro-local 文件夹', 'Opened skills/pelnoro-local folder') : (res.path || say('请在安装包目录查看 skills/pelnoro-local', 'See skills/pelnoro-local in package folder')));
    } catch (err) {
      toast(say('打开文件夹失败：', 'Could not open folder: ') + err.message);
    }
  });

  async function boot() {
    const rawHash = (location.hash || '').replace(/^#/, '');
    if (rawHash) history.replaceState(null, '', '/');
    const bootToken = rawHash || sessionStorage.getItem('pelnoro_local_boot') || '';
    if (!bootToken) {
      statusText.textContent = say('请从右下角托盘图标打开状态器', 'Open from the system tray icon');
      return;
    }
    try {
      const res = await fetch('/api/local/bootstrap', {
        method: 'POST',
        headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ token: bootToken }),
        credentials: 'omit',
        cache: 'no-store'
      });
      const data = await res.json().catch(() => ({}));
      if (!res.ok || !data.session_token) throw new Error(data.error || 'bootstrap_failed');
      sessionToken = data.session_token;
      syncStaticLabels();
      await refresh();
      setInterval(() => { if (!document.hidden) void refresh(); }, 4000);
    } catch {
      statusText.textContent = say('令牌已失效，请重新点击右下角托盘打开', 'Token expired — click the tray icon again');
    }
  }
  boot();
})();
</script>
</body>
</html>
""";
}
