/*
 * Serves an HTTP API over a catalog of owner-selected media files, plus a self-contained HTML page
 * whose script reads that API. Map registers five GET routes. The list, preview and original
 * routes first call Authorized, which sets no-store headers and throws MediaAccessFault when the
 * credential predicate fails or the request carries a query string or body. Those routes return
 * deferred IResult objects (CheckedJson, Original) that call catalog.CheckGrant again when the
 * result executes, so a grant revoked after the handler returns still stops the write. RunRefresh
 * is a separate background loop that periodically asks the catalog to refresh. WriteError turns a
 * status and code into a JSON error body.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PelnoRo.Reference;

/// <summary>
/// Carries an HTTP status and a short lowercase error code, which is also the exception message.
/// Authorized throws it with 401 for a failed credential and 400 for a malformed request.
/// RunRefresh swallows it.
/// </summary>
public sealed class MediaAccessFault:Exception
{ public int Status{get;} public string Code{get;} public MediaAccessFault(int status,string code):base(code){Status=status;Code=code;} }

/// <summary>
/// Every JSON body written here goes through the shared Wire options, so field names reach the page
/// in snake case.
/// </summary>
public static class ReferenceMediaApi
{
    /// <summary>
    /// Snake-case naming matches the page script, which reads resource_id, byte_length and
    /// grant_revision.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower};
    /// <summary>
    /// The page sends the typed credential as a Bearer header with cookies omitted, caching off and
    /// redirects rejected. The epoch counter rises on each read, credential edit, clear or
    /// pagehide, and any reply that arrives under an older epoch is dropped. imageTicket does the
    /// same for a single image. An image is shown only after exactly byte_length bytes are streamed
    /// and their SHA-256 hex matches resource.sha256. Its decoded size must also fit 4096 per side
    /// and 4194304 pixels: 4096×1024 passes, while 4096×1025 is refused. A server error code is
    /// shown only if it matches ^[a-z_]{1,64}$; otherwise media_unavailable is shown.
    /// </summary>
    private const string ViewHtml=
        "<!doctype html><html lang=\"zh\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"referrer\" content=\"no-referrer\">\r\n"+
        "<title>PELNORO · 获准媒体清单</title><style>body{font:16px system-ui;max-width:52rem;margin:2rem auto;padding:1rem;background:#f4f6f8;color:#17202a}label,input,button{font:inherit}input{padding:.6rem;max-width:95%}button{padding:.6rem;margin:.4rem}article,figure{background:white;padding:1rem;margin:1rem 0;border-radius:1rem}pre,figcaption{white-space:pre-wrap;overflow-wrap:anywhere}#image{display:block;max-width:100%;max-height:60vh;object-fit:contain}figure[hidden]{display:none}</style>\r\n"+
        "<h1>获准媒体清单 / Authorized media</h1><p>仅使用原参考工具凭据读取主人明确选定的文件。没有自动扫描、AI识图或全球公开发布。</p>\r\n"+
        "<label>原参考工具凭据（仅本页，不保存） <input type=\"password\" id=\"credential\" autocomplete=\"off\"></label><button id=\"read\">读取获准清单 / Read list</button><button id=\"clear\">清除此页凭据</button>\r\n"+
        "<p role=\"status\" id=\"status\">未读取。配置或撤销请用原工具的本机“--media-manage”选文件入口。</p><main id=\"items\"></main><pre id=\"preview\"></pre>\r\n"+
        "<figure id=\"image-view\" hidden><img id=\"image\" alt=\"\"><figcaption id=\"image-info\"></figcaption><button id=\"close-image\">关闭图片 / Close image</button></figure>\r\n"+
        "<script>\r\n"+
        "const key=document.querySelector('#credential'),items=document.querySelector('#items'),status=document.querySelector('#status'),preview=document.querySelector('#preview');let epoch=0;\r\n"+
        "const imageView=document.querySelector('#image-view'),image=document.querySelector('#image'),imageInfo=document.querySelector('#image-info');\r\n"+
        "const maxBytes=1048576,maxPixels=4194304,maxSide=4096;let imageTicket=0,imageController=null,imageUrl=null;\r\n"+
        "async function get(path,signal){const response=await fetch(path,{headers:{Authorization:'Bearer '+key.value},credentials:'omit',cache:'no-store',redirect:'error',referrerPolicy:'no-referrer',signal});if(!response.ok){let code='media_unavailable';try{const value=(await response.json()).error;if(typeof value==='string'&&/^[a-z_]{1,64}$/.test(value))code=value}catch{}throw Error(code)}return response;}\r\n"+
        "function fail(e){status.textContent='未读取；请核对原凭据、当前授权与版本：'+e.message;}\r\n"+
        "function clearImage(){imageTicket++;imageController?.abort();imageController=null;image.onload=null;image.onerror=null;image.removeAttribute('src');imageView.hidden=true;imageInfo.textContent='';if(imageUrl!==null){URL.revokeObjectURL(imageUrl);imageUrl=null;}}\r\n"+
        "function pathFor(resource,grant){if(!/^media-[a-f0-9]{32}$/.test(resource.resource_id)||!Number.isSafeInteger(resource.version)||resource.version<1||!Number.isSafeInteger(grant)||grant<1)throw Error('media_reference_invalid');return '/reference/v1/media/'+encodeURIComponent(resource.resource_id)+'/versions/'+resource.version+'/grants/'+grant;}\r\n"+
        "function imageSupport(resource){return typeof AbortController==='function'&&typeof URL.createObjectURL==='function'&&typeof URL.revokeObjectURL==='function'&&globalThis.crypto?.subtle&&['image/png','image/jpeg'].includes(resource.media_type)&&Number.isSafeInteger(resource.byte_length)&&resource.byte_length>0&&resource.byte_length<=maxBytes&&/^[a-f0-9]{64}$/.test(resource.sha256)&&Number.isInteger(resource.width)&&Number.isInteger(resource.height)&&resource.width>0&&resource.height>0&&resource.width<=maxSide&&resource.height<=maxSide&&resource.width*resource.height<=maxPixels;}\r\n"+
        "async function boundedBytes(response,expected,signal){\r\n"+
        "  const length=response.headers.get('content-length');if(length!==null&&Number(length)!==expected)throw Error('media_length_mismatch');\r\n"+
        "  if(!response.body||typeof response.body.getReader!=='function')throw Error('media_stream_unsupported');\r\n"+
        "  const reader=response.body.getReader(),bytes=new Uint8Array(expected);let used=0;\r\n"+
        "  try{while(true){const part=await reader.read();if(signal.aborted)throw Error('media_read_cancelled');if(part.done)break;if(!(part.value instanceof Uint8Array)||used+part.value.byteLength>expected||used+part.value.byteLength>maxBytes)throw Error('media_length_mismatch');bytes.set(part.value,used);used+=part.value.byteLength;}if(used!==expected)throw Error('media_length_mismatch');return bytes;}\r\n"+
        "  catch(error){try{await reader.cancel()}catch{}throw error;}finally{reader.releaseLock?.();}\r\n"+
        "}\r\n"+
        "async function showImage(resource,path,generation){\r\n"+
        "  clearImage();const ticket=imageTicket;if(!imageSupport(resource)){status.textContent='当前图片或浏览器超出本页预览支持范围；文字元数据和原有下载仍可用。';return;}\r\n"+
        "  const controller=new AbortController();imageController=controller;const current=()=>generation===epoch&&ticket===imageTicket;\r\n"+
        "  status.textContent='正在按当前授权读取一张图片；不会调用识图模型。';\r\n"+
        "  try{\r\n"+
        "    const response=await get(path+'/original',controller.signal),bytes=await boundedBytes(response,resource.byte_length,controller.signal);if(!current())return;\r\n"+
        "    const digest=new Uint8Array(await crypto.subtle.digest('SHA-256',bytes));if(!current())return;\r\n"+
        "    const hash=Array.from(digest,b=>b.toString(16).padStart(2,'0')).join('');if(hash!==resource.sha256)throw Error('media_hash_mismatch');\r\n"+
        "    imageUrl=URL.createObjectURL(new Blob([bytes],{type:resource.media_type}));image.alt=resource.label;\r\n"+
        "    image.onload=()=>{if(!current())return;if(!(image.naturalWidth>0&&image.naturalHeight>0&&image.naturalWidth<=maxSide&&image.naturalHeight<=maxSide&&image.naturalWidth*image.naturalHeight<=maxPixels)){clearImage();status.textContent='图片超出本页显示范围，文字元数据和原有下载仍可用。';return;}imageView.hidden=false;status.textContent='已显示一张获准图片；内容审核仍未知，未授权本站公开。';};\r\n"+
        "    image.onerror=()=>{if(current()){clearImage();status.textContent='图片未能解码，文字元数据和原有下载仍可用。';}};\r\n"+
        "    imageInfo.textContent=resource.label+' · '+resource.resource_id+' · v'+resource.version+' · SHA256 '+hash+'\\n仅本页按需显示；内容审核未知，未获本站公开权。';image.src=imageUrl;\r\n"+
        "  }catch(error){if(current()){clearImage();status.textContent='图片未显示（'+error.message+'）；文字元数据和原有下载仍可用，不自动重试。';}}\r\n"+
        "  finally{if(imageController===controller)imageController=null;}\r\n"+
        "}\r\n"+
        "key.addEventListener('input',()=>{epoch++;clearImage();items.replaceChildren();preview.textContent='';status.textContent='凭据已改变，请重新读取清单。';});\r\n"+
        "document.querySelector('#clear').onclick=()=>{epoch++;clearImage();key.value='';items.replaceChildren();preview.textContent='';status.textContent='此页凭据和显示内容已清除。';};\r\n"+
        "document.querySelector('#close-image').onclick=()=>{clearImage();status.textContent='图片已关闭，文字清单仍可读取。';};\r\n"+
        "document.querySelector('#read').onclick=async()=>{const generation=++epoch;clearImage();items.replaceChildren();preview.textContent='';try{const list=await(await get('/reference/v1/media')).json();if(generation!==epoch)return;if(!Array.isArray(list.items)||list.items.length>32)throw Error('media_list_invalid');status.textContent='已读取 '+list.items.length+' 项；图片内容审核未知，不代表允许在本站公开。授权代次 '+list.grant_revision;\r\n"+
        "for(const resource of list.items){const article=document.createElement('article'),name=document.createElement('h2'),info=document.createElement('p'),button=document.createElement('button'),download=document.createElement('button'),show=document.createElement('button');name.textContent=resource.label;info.textContent=resource.resource_id+' · v'+resource.version+' · '+resource.byte_length+' bytes · '+resource.state;\r\n"+
        "const path=pathFor(resource,list.grant_revision);button.textContent='检查元数据预览 / Preview';button.onclick=async()=>{try{const data=await(await get(path+'/preview')).json();if(generation===epoch)preview.textContent=JSON.stringify(data,null,2)}catch(e){if(generation===epoch)fail(e)}};\r\n"+
        "show.textContent='查看图片 / View image';show.dataset.action='image';show.disabled=!imageSupport(resource);show.title='仅本人点击后读取一张PNG/JPEG；本页限1MiB和4Mi像素，较大图片保留元数据及原有下载。';show.onclick=()=>showImage(resource,path,generation);\r\n"+
        "download.textContent='领取原文件 / Download';download.onclick=async()=>{try{const response=await get(path+'/original'),blob=await response.blob();if(generation!==epoch)return;const url=URL.createObjectURL(blob),link=document.createElement('a');link.href=url;link.download=resource.resource_id+(resource.media_type==='image/png'?'.png':'.jpg');link.click();setTimeout(()=>URL.revokeObjectURL(url),1000);status.textContent='原文件已交给浏览器下载；不代表内容认证或已公开。'}catch(e){if(generation===epoch)fail(e)}};\r\n"+
        "article.append(name,info,button,show,download);items.append(article)}}catch(e){if(generation===epoch)fail(e)}};\r\n"+
        "document.addEventListener('visibilitychange',()=>{if(document.hidden)clearImage();});\r\n"+
        "window.addEventListener('pagehide',()=>{epoch++;clearImage();key.value='';items.replaceChildren();preview.textContent='';});\r\n"+
        "</script></html>";

    /// <summary>
    /// Writes a JSON error of the form {error, version: 0} with the given status. It is meant for
    /// faults raised before or during a response, including the MediaAccessFault status and code.
    /// </summary>
    public static async Task WriteError(HttpContext context,int status,string code)
    {
        // Once headers are sent a JSON error can't be written, so the connection is aborted so
        // that a partial body can't pass for a complete one.
        if(context.Response.HasStarted){context.Abort();return;}
        // Clear drops headers set earlier, so the no-store, Vary and nosniff headers are set again
        // here.
        context.Response.Clear();context.Response.Headers.CacheControl="private, no-store";context.Response.Headers.Pragma="no-cache";context.Response.Headers.Vary="Authorization";context.Response.Headers.XContentTypeOptions="nosniff";
        // The Wire options keep the error field names lowercase, matching the page script, which
        // reads response.json().error.
        await Results.Json(new{error=code,version=0},Wire,statusCode:status).ExecuteAsync(context);
    }
    /// <summary>
    /// The caller supplies the authorized predicate. Route constraints {version:long} and
    /// {grant:long} mean a non-numeric segment does not match these routes at all. No credential is
    /// asked for the contract and view routes. Each of the other three routes calls Authorized
    /// before it touches the catalog.
    /// </summary>
    public static void Map(WebApplication app,ReferenceMediaCatalog catalog,Func<HttpContext,bool> authorized)
    {
        // Describes the API's limits without a credential or catalog access. The page-level
        // numbers (1048576 bytes, 4194304 pixels, 4096 per side) are the same constants the page
        // script enforces. maximum_items and maximum_persistence_input_bytes come from the catalog
        // constants. This route does not call Authorized, so none of its no-store or Vary headers
        // are set here.
        app.MapGet("/reference/v1/media/contract",()=>Results.Json(new{wire="pelnoro.reference.media.v1",named_image=new[]{"image/png","image/jpeg"},maximum_items=ReferenceMediaCatalog.MaximumFiles,maximum_response_bytes=1024*1024,maximum_persistence_input_bytes=ReferenceMediaCatalog.MaximumBatchBytes,credential="original private reference credential and current exact grant; no anonymous media reads",native_grant_source="local --media-manage file picker, sample review and one explicit read-scope confirmation",active_handoff=false,admission="authorized metadata only; no pixel decoding or image model",page=new{view="/reference/v1/media/view",image_read="explicit private same-origin original read, byte-length and SHA256 checked before local PNG/JPEG display",version=1,maximum_image_bytes=1048576,maximum_pixels=4194304,maximum_side=4096,refusal="metadata and original download remain available; no automatic model or retry",local_selection=true},unverified_file_portability=false,reference_sample_state="unknown; byte structure is not content approval",refresh="selected files only; original host may refresh every30seconds if the owner opted in; no directory discovery",automatic_scans=0,public_publication=false}));
        // The page needs no credential because it holds no data; its script may only fetch
        // same-origin and show images from blob URLs.
        app.MapGet("/reference/v1/media/view",(HttpContext c)=>{c.Response.Headers.CacheControl="private, no-store";c.Response.Headers.XContentTypeOptions="nosniff";c.Response.Headers.ContentSecurityPolicy="default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; connect-src 'self'; img-src blob:; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";return Results.Content(ViewHtml,"text/html; charset=utf-8");});
        // The grant is checked again inside the result, just before the body is written, so a list
        // built before a revocation isn't sent after it.
        app.MapGet("/reference/v1/media",(HttpContext c)=>{Authorized(c,authorized);var list=catalog.List();return new CheckedJson(list,()=>catalog.CheckGrant(list.GrantRevision));});
        // Only metadata is returned, so the bytes that were read are zeroed before the response is
        // built.
        app.MapGet("/reference/v1/media/{id}/versions/{version:long}/grants/{grant:long}/preview",(HttpContext c,string id,long version,long grant)=>{Authorized(c,authorized);using(catalog.EnterPayload()){var snapshot=catalog.Read(id,version,grant);CryptographicOperations.ZeroMemory(snapshot.Bytes);return new CheckedJson(new{resource=snapshot.Resource,grant_revision=grant,delivery="metadata_only",pixels_decoded=0},()=>catalog.CheckGrant(grant));}});
        // The grant is checked once here, so a revoked grant fails before any payload slot is
        // taken, and again inside Original just before writing.
        app.MapGet("/reference/v1/media/{id}/versions/{version:long}/grants/{grant:long}/original",(HttpContext c,string id,long version,long grant)=>{Authorized(c,authorized);catalog.CheckGrant(grant);return new Original(catalog,id,version,grant);});
    }
    /// <summary>
    /// Refreshes every 30 seconds while ShouldRefresh allows it; known storage and access faults
    /// are swallowed so one bad tick doesn't stop the loop.
    /// </summary>
    public static async Task RunRefresh(ReferenceMediaCatalog catalog,CancellationToken stopping)
    {
        // PeriodicTimer fires its first tick only after 30 seconds, not at start. It keeps at most
        // one pending tick, so a Refresh that runs longer than the period does not cause a burst
        // of back-to-back refreshes.
        using var timer=new PeriodicTimer(TimeSpan.FromSeconds(30));
        // The outer try turns cancellation through stopping into a normal return. A cancellation
        // from any other source is not matched by the filter and propagates.
        try
        {
            // WaitForNextTickAsync throws on cancellation, which is caught below only when it
            // comes from stopping.
            while(await timer.WaitForNextTickAsync(stopping))
            {
                // Only the four listed exception types are swallowed. Any other exception escapes
                // the loop, ends RunRefresh and faults its task, so no further refreshes run.
                try{if(catalog.ShouldRefresh())catalog.Refresh();}
                catch(Exception e) when(e is MediaAccessFault or ReferenceMediaException or IOException or UnauthorizedAccessException){}
            }
        }
        catch(OperationCanceledException) when(stopping.IsCancellationRequested){}
    }
    /// <summary>
    /// Runs the recheck when the result executes, not when the handler returns, and writes nothing
    /// if the recheck throws.
    /// </summary>
    private sealed class CheckedJson(object body,Action recheck):IResult
    { public async Task ExecuteAsync(HttpContext context){recheck();await Results.Json(body,Wire).ExecuteAsync(context);} }
    /// <summary>
    /// Sets the no-store and Vary headers before the credential check, so responses built later
    /// from this context carry them too.
    /// </summary>
    private static void Authorized(HttpContext c,Func<HttpContext,bool> ok)
    {
        // Setting these headers first means they stay on the response even when a fault thrown
        // below is turned into an error reply. Vary: Authorization keeps any shared cache from
        // serving one credential's answer to another.
        c.Response.Headers.CacheControl="private, no-store";c.Response.Headers.Pragma="no-cache";c.Response.Headers.Vary="Authorization";c.Response.Headers.XContentTypeOptions="nosniff";
        // The credential is checked before the request shape, so a caller without a valid
        // credential always gets 401, even if it also sent a query string. A request with
        // Content-Length 0 and no Transfer-Encoding passes the shape check. A request with any
        // Transfer-Encoding header fails it, whatever the body length.
        if(!ok(c))throw new MediaAccessFault(401,"media_credential_required");
        // A query string or request body is refused, so a GET can carry nothing beyond the route
        // values.
        if(c.Request.QueryString.HasValue||((c.Request.ContentLength is long l&&l>0)||c.Request.Headers.ContainsKey("Transfer-Encoding")))throw new MediaAccessFault(400,"media_request_invalid");
    }
    /// <summary>
    /// Created by the original route only after its first CheckGrant succeeds. The attachment name
    /// is the route id plus .png for image/png and .jpg for every other media type, which matches
    /// the name the page gives its own download. ContentLength is set to the snapshot's byte count,
    /// the value the page compares against the Content-Length header before it streams. The sandbox
    /// CSP stops the octet-stream body from running script if a browser renders it.
    /// </summary>
    private sealed class Original(ReferenceMediaCatalog catalog,string id,long version,long grant):IResult
    {
        /// <summary>
        /// The payload slot is held for the whole write. The grant is checked after Transfer is
        /// prepared and before headers are set. The bytes are zeroed in finally, whether the write
        /// finishes, fails or is cancelled.
        /// </summary>
        public async Task ExecuteAsync(HttpContext c){using var slot=catalog.EnterPayload();var snapshot=catalog.Read(id,version,grant);try{var transfer=catalog.Transfer(id,version,grant);catalog.CheckGrant(grant);c.Response.ContentType="application/octet-stream";c.Response.Headers.ContentDisposition="attachment; filename=\""+id+(snapshot.Resource.MediaType=="image/png"?".png":".jpg")+"\"";c.Response.Headers.ContentSecurityPolicy="default-src 'none'; sandbox";c.Response.ContentLength=snapshot.Bytes.Length;using var stream=transfer.Wrap(c.Response.Body,true);await stream.WriteAsync(snapshot.Bytes,c.RequestAborted);}finally{CryptographicOperations.ZeroMemory(snapshot.Bytes);}}
    }
}
