/*
 * Picks English or Chinese for each request to a fixed set of page paths, and renders links that
 * keep that choice. Invoke strips a leading /en or /zh segment and sets the request path to the
 * bare path. It stores the language, the bare path and the query in an AsyncLocal for the rest of
 * the pipeline, then restores both afterward. English, Code, Text, Path, RewriteLinks and
 * SwitchHtml read that state, so they only reflect the choice when called inside Invoke's next().
 * A GET to /language/en or /language/zh with a return path stores the choice in a cookie and
 * redirects.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldeLio;
public static class HumanLanguage{
 const string CookieName="PelnoRo.Language";
 /// <summary>
 /// Null outside Invoke, so English is then false and Code is "zh".
 /// </summary>
 static readonly AsyncLocal<State?> current=new();
 private sealed record State(string Language,string OriginalPath,string Query);

 public static bool English=>current.Value?.Language=="en";
 public static string Code=>English?"en":"zh";
 public static string Text(string zh,string en)=>English?en:zh;

 public static bool HumanPath(string path)=>path is "/"or"/tasks"or"/about"or"/space"or"/tasks/image-delivery"
  or"/capabilities"or"/intent-cards"or"/ai"or"/privacy"or"/connect"or"/contribute"or"/intent-account"
  ||(path.Split('/',StringSplitOptions.RemoveEmptyEntries) is["content-review",_,_])
  ||path is"/catalog-editor"or"/catalogs"or"/catalog-groups"||
  path.Split('/',StringSplitOptions.RemoveEmptyEntries) is["catalog-groups",{Length:>0}]or["cards",{Length:>0},"catalog"]||
  path.Split('/',StringSplitOptions.RemoveEmptyEntries) is["capabilities" or"contributions"or"capability-gaps",{Length:>0}];

 /// <summary>
 /// "/en" gives ("en","/"), "/zh/tasks" gives ("zh","/tasks"), and "/english" gives
 /// (null,"/english").
 /// </summary>
 static (string? Language, string Path) Explicit(string path)=>path is "/en"or"/zh"
  ?(path[1..],"/")
  :path.StartsWith("/en/",StringComparison.Ordinal)||path.StartsWith("/zh/",StringComparison.Ordinal)
   ?(path.Substring(1,2),path[3..])
   :(null,path);

 /// <summary>
 /// Precedence is the explicit prefix, then the cookie, then Accept-Language, with "zh" as the
 /// fallback. For "fr;q=0.9, en;q=0.5, zh-CN;q=0.5", en and zh tie at 0.5 and en wins by appearing
 /// first.
 /// </summary>
 public static string Choose(string? explicitLanguage,string? preference,string acceptLanguage){
  if(explicitLanguage is"en"or"zh")return explicitLanguage;
  if(preference is"en"or"zh")return preference;
  var candidates=new List<(string Tag,decimal Quality,int Order)>();int order=0;
  foreach(var raw in acceptLanguage.Split(',').Take(32)){
   var parts=raw.Trim().Split(';');var tag=parts[0].Trim();var primary=tag.Split('-')[0].ToLowerInvariant();
   decimal quality=1;
   // An entry with more than one parameter, a malformed q, or q outside 0 to 1 is skipped.
   if(parts.Length>2)continue;
   if(parts.Length==2){var q=parts[1].Trim();if(!q.StartsWith("q=",StringComparison.OrdinalIgnoreCase)||!decimal.TryParse(q[2..],NumberStyles.AllowDecimalPoint,global::System.Globalization.CultureInfo.InvariantCulture,out quality)||quality<0||quality>1)continue;}
   if(primary is"en"or"zh"&&quality>0)candidates.Add((primary,quality,order));order++;
  }
  return candidates.OrderByDescending(c=>c.Quality).ThenBy(c=>c.Order).Select(c=>c.Tag).FirstOrDefault()??"zh";
 }
 /// <summary>
 /// Prefixes the current language only on rooted local paths that are page paths and carry no
 /// prefix yet, keeping any query or fragment. In English, "/tasks?x=1" becomes "/en/tasks?x=1" and
 /// "/" becomes "/en".
 /// </summary>
 public static string Path(string relative){
  if(!relative.StartsWith('/')||relative.StartsWith("//",StringComparison.Ordinal)||relative.Contains('\\'))return relative;
  int cut=relative.IndexOfAny(['?','#']);var p=cut<0?relative:relative[..cut];
  return Explicit(p).Language is null&&HumanPath(p)?$"/{Code}"+(p=="/"?"":p)+(cut<0?"":relative[cut..]):relative;
 }
 /// <summary>
 /// Only quoted href or action values on a and form tags that start with '/' are passed through
 /// Path. The \2 backreference requires the same closing quote.
 /// </summary>
 public static string RewriteLinks(string html)=>Regex.Replace(html,
  "(<(?:a|form)\\b[^>]*?\\b(?:href|action)=)(['\"'])(/[^'\"<>]*)(\\2)",
  m=>m.Groups[1].Value+m.Groups[2].Value+Path(m.Groups[3].Value)+m.Groups[4].Value,
  RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
 public static string SwitchHtml(){var state=current.Value;
  // Links go back to the page being shown, without its prefix, or to "/" for other pages.
  string back=state is not null&&HumanPath(state.OriginalPath)?state.OriginalPath+state.Query:"/";
  string Target(string language)=>"/"+language+(back=="/"?"":back);
  // In preview the links point straight at prefixed paths, for example "/en/tasks?x=1". Otherwise
  // they go through /language, which also sets the cookie.
  return PreviewDirectoryRead.Active
   ?$"<nav class='language-switch' aria-label='Language / 语言'><a lang='zh' hreflang='zh' href='{WebUtility.HtmlEncode(Target("zh"))}'{(!English?" aria-current='true'":"")}>中文</a> · <a lang='en' hreflang='en' href='{WebUtility.HtmlEncode(Target("en"))}'{(English?" aria-current='true'":"")}>English</a></nav>"
   :$"<nav class='language-switch' aria-label='Language / 语言'><a lang='zh' hreflang='zh' href='/language/zh?return={WebUtility.HtmlEncode(Uri.EscapeDataString(back))}'{(!English?" aria-current='true'":"")}>中文</a> · <a lang='en' hreflang='en' href='/language/en?return={WebUtility.HtmlEncode(Uri.EscapeDataString(back))}'{(English?" aria-current='true'":"")}>English</a></nav>";}

 static bool SafeReturn(string value,out string path){path="/";
  // Rejects overlong, protocol-relative, backslash, control-character and fragment values, and
  // later percent-encoded paths, so the redirect target stays a plain local page. "/en/about?x=1"
  // yields "/about?x=1".
  if(value.Length>8192||!value.StartsWith('/')||value.StartsWith("//",StringComparison.Ordinal)||value.Any(c=>char.IsControl(c)||c=='\\')||value.Contains('#'))return false;
  int cut=value.IndexOf('?');var candidate=cut<0?value:value[..cut];
  candidate=Explicit(candidate).Path;
  if(candidate.Contains('%')||!HumanPath(candidate))return false;
  path=candidate+(cut<0?"":value[cut..]);return true;}
 public static async Task Invoke(Microsoft.AspNetCore.Http.HttpContext context,Func<Task> next){
  var request=context.Request;var original=request.Path;var route=Explicit(original.Value??"/");
  if(original.StartsWithSegments("/language")){
   var parts=(original.Value??"").Split('/',StringSplitOptions.RemoveEmptyEntries);
   string? destination;
   if(request.Method!="GET"||parts.Length!=2||parts[1] is not("en"or"zh")||request.Query.Count!=1||
    !request.Query.TryGetValue("return",out var returns)||returns.Count!=1||!SafeReturn(returns[0]??"",out destination)){context.Response.StatusCode=400;await context.Response.WriteAsync("Invalid local language selection.");return;}
   context.Response.Headers.CacheControl="no-store";
   context.Response.Cookies.Append(CookieName,parts[1],new(){HttpOnly=true,Secure=request.IsHttps,SameSite=Microsoft.AspNetCore.Http.SameSiteMode.Lax,Path="/",MaxAge=TimeSpan.FromDays(180),IsEssential=true});
   // 303 makes the browser follow with GET. A destination of "/" redirects to "/zh" or "/en".
   context.Response.StatusCode=303;context.Response.Headers.Location="/"+parts[1]+(destination=="/"?"":destination);
   return;
  }
  // Other paths and methods pass through with no language state.
  if(!HumanPath(route.Path)||request.Method is not("GET"or"HEAD"or"POST")){await next();return;}
  var prior=current.Value;
  current.Value=new(Choose(route.Language,request.Cookies[CookieName],request.Headers.AcceptLanguage.ToString()),route.Path,request.QueryString.Value??"");
  request.Path=route.Path;
  context.Response.Headers.ContentLanguage=Code;
  // Without a prefix, the response varies by these headers, so shared caching is disabled.
  context.Response.Headers.Append("Vary","Accept-Language, Cookie");
  context.Response.Headers.CacheControl="private, no-store";
  // Restoring the prior state keeps the choice from leaking past this request's pipeline.
  try{await next();}finally{request.Path=original;current.Value=prior;}
 }
}
