/*
 * Provides one self-contained browser page, kept as a raw string, that lists the media a
 * credential holder has been granted and lets them inspect each item. The page's script sends the
 * typed credential as a bearer token to /reference/v1/media, accepts at most 32 items, and builds
 * a version- and grant-specific path for each item's metadata preview, image view and download. A
 * shared epoch counter and a separate image ticket let later clicks, credential edits and page
 * hiding discard results from requests still in flight. Requests omit cookies, bypass the cache
 * and fail on redirects.
 */
namespace PelnoRo.Reference;
/// <summary>
/// Static holder whose only member is a compile-time constant, so the page text is fixed at build
/// time and is the same wherever it is read.
/// </summary>
public static class ReferenceMediaViews
{
    /// <summary>
    /// Raw string literal with no interpolation, so braces in the CSS and script need no escaping.
    /// Image viewing is allowed only for PNG or JPEG files of 1 to 1048576 bytes, with each side
    /// from 1 to 4096 and at most 4194304 pixels. For example, 4096 by 1024 passes, while 4096 by
    /// 4096 (16777216 pixels) disables the button. The downloaded bytes must match the declared
    /// length exactly and hash to the listed SHA-256 hex. The decoded size is checked again before
    /// display. clearImage bumps the ticket, aborts the fetch and revokes the object URL.
    /// </summary>
    public const string Html = """
<!doctype html><html lang="zh"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><meta name="referrer" content="no-referrer">
<title>PELNORO · 获准媒体清单</title><style>body{font:16px system-ui;max-width:52rem;margin:2rem auto;padding:1rem;background:#f4f6f8;color:#17202a}label,input,button{font:inherit}input{padding:.6rem;max-width:95%}button{padding:.6rem;margin:.4rem}article,figure{background:white;padding:1rem;margin:1rem 0;border-radius:1rem}pre,figcaption{white-space:pre-wrap;overflow-wrap:anywhere}#image{display:block;max-width:100%;max-height:60vh;object-fit:contain}figure[hidden]{display:none}</style>
<h1>获准媒体清单 / Authorized media</h1><p>仅使用原参考工具凭据读取主人明确选定的文件。没有自动扫描、AI识图或全球公开发布。</p>
<label>原参考工具凭据（仅本页，不保存） <input type="password" id="credential" autocomplete="off"></label><button id="read">读取获准清单 / Read list</button><button id="clear">清除此页凭据</button>
<p role="status" id="status">未读取。配置或撤销请用原工具的本机“--media-manage”选文件入口。</p><main id="items"></main><pre id="preview"></pre>
<figure id="image-view" hidden><img id="image" alt=""><figcaption id="image-info"></figcaption><button id="close-image">关闭图片 / Close image</button></figure>
<script>
const key=document.querySelector('#credential'),items=document.querySelector('#items'),status=document.querySelector('#status'),preview=document.querySelector('#preview');let epoch=0;
const imageView=document.querySelector('#image-view'),image=document.querySelector('#image'),imageInfo=document.querySelector('#image-info');
const maxBytes=1048576,maxPixels=4194304,maxSide=4096;let imageTicket=0,imageController=null,imageUrl=null;
async function get(path,signal){const response=await fetch(path,{headers:{Authorization:'Bearer '+key.value},credentials:'omit',cache:'no-store',redirect:'error',referrerPolicy:'no-referrer',signal});if(!response.ok){let code='media_unavailable';try{const value=(await response.json()).error;if(typeof value==='string'&&/^[a-z_]{1,64}$/.test(value))code=value}catch{}throw Error(code)}return response;}
function fail(e){status.textContent='未读取；请核对原凭据、当前授权与版本：'+e.message;}
function clearImage(){imageTicket++;imageController?.abort();imageController=null;image.onload=null;image.onerror=null;image.removeAttribute('src');imageView.hidden=true;imageInfo.textContent='';if(imageUrl!==null){URL.revokeObjectURL(imageUrl);imageUrl=null;}}
function pathFor(resource,grant){if(!/^media-[a-f0-9]{32}$/.test(resource.resource_id)||!Number.isSafeInteger(resource.version)||resource.version<1||!Number.isSafeInteger(grant)||grant<1)throw Error('media_reference_invalid');return '/reference/v1/media/'+encodeURIComponent(resource.resource_id)+'/versions/'+resource.version+'/grants/'+grant;}
function imageSupport(resource){return typeof AbortController==='function'&&typeof URL.createObjectURL==='function'&&typeof URL.revokeObjectURL==='function'&&globalThis.crypto?.subtle&&['image/png','image/jpeg'].includes(resource.media_type)&&Number.isSafeInteger(resource.byte_length)&&resource.byte_length>0&&resource.byte_length<=maxBytes&&/^[a-f0-9]{64}$/.test(resource.sha256)&&Number.isInteger(resource.width)&&Number.isInteger(resource.height)&&resource.width>0&&resource.height>0&&resource.width<=maxSide&&resource.height<=maxSide&&resource.width*resource.height<=maxPixels;}
async function boundedBytes(response,expected,signal){
  const length=response.headers.get('content-length');if(length!==null&&Number(length)!==expected)throw Error('media_length_mismatch');
  if(!response.body||typeof response.body.getReader!=='function')throw Error('media_stream_unsupported');
  const reader=response.body.getReader(),bytes=new Uint8Array(expected);let used=0;
  try{while(true){const part=await reader.read();if(signal.aborted)throw Error('media_read_cancelled');if(part.done)break;if(!(part.value instanceof Uint8Array)||used+part.value.byteLength>expected||used+part.value.byteLength>maxBytes)throw Error('media_length_mismatch');bytes.set(part.value,used);used+=part.value.byteLength;}if(used!==expected)throw Error('media_length_mismatch');return bytes;}
  catch(error){try{await reader.cancel()}catch{}throw error;}finally{reader.releaseLock?.();}
}
async function showImage(resource,path,generation){
  clearImage();const ticket=imageTicket;if(!imageSupport(resource)){status.textContent='当前图片或浏览器超出本页预览支持范围；文字元数据和原有下载仍可用。';return;}
  const controller=new AbortController();imageController=controller;const current=()=>generation===epoch&&ticket===imageTicket;
  status.textContent='正在按当前授权读取一张图片；不会调用识图模型。';
  try{
    const response=await get(path+'/original',controller.signal),bytes=await boundedBytes(response,resource.byte_length,controller.signal);if(!current())return;
    const digest=new Uint8Array(await crypto.subtle.digest('SHA-256',bytes));if(!current())return;
    const hash=Array.from(digest,b=>b.toString(16).padStart(2,'0')).join('');if(hash!==resource.sha256)throw Error('media_hash_mismatch');
    imageUrl=URL.createObjectURL(new Blob([bytes],{type:resource.media_type}));image.alt=resource.label;
    image.onload=()=>{if(!current())return;if(!(image.naturalWidth>0&&image.naturalHeight>0&&image.naturalWidth<=maxSide&&image.naturalHeight<=maxSide&&image.naturalWidth*image.naturalHeight<=maxPixels)){clearImage();status.textContent='图片超出本页显示范围，文字元数据和原有下载仍可用。';return;}imageView.hidden=false;status.textContent='已显示一张获准图片；内容审核仍未知，未授权本站公开。';};
    image.onerror=()=>{if(current()){clearImage();status.textContent='图片未能解码，文字元数据和原有下载仍可用。';}};
    imageInfo.textContent=resource.label+' · '+resource.resource_id+' · v'+resource.version+' · SHA256 '+hash+'\n仅本页按需显示；内容审核未知，未获本站公开权。';image.src=imageUrl;
  }catch(error){if(current()){clearImage();status.textContent='图片未显示（'+error.message+'）；文字元数据和原有下载仍可用，不自动重试。';}}
  finally{if(imageController===controller)imageController=null;}
}
key.addEventListener('input',()=>{epoch++;clearImage();items.replaceChildren();preview.textContent='';status.textContent='凭据已改变，请重新读取清单。';});
document.querySelector('#clear').onclick=()=>{epoch++;clearImage();key.value='';items.replaceChildren();preview.textContent='';status.textContent='此页凭据和显示内容已清除。';};
document.querySelector('#close-image').onclick=()=>{clearImage();status.textContent='图片已关闭，文字清单仍可读取。';};
document.querySelector('#read').onclick=async()=>{const generation=++epoch;clearImage();items.replaceChildren();preview.textContent='';try{const list=await(await get('/reference/v1/media')).json();if(generation!==epoch)return;if(!Array.isArray(list.items)||list.items.length>32)throw Error('media_list_invalid');status.textContent='已读取 '+list.items.length+' 项；图片内容审核未知，不代表允许在本站公开。授权代次 '+list.grant_revision;
for(const resource of list.items){const article=document.createElement('article'),name=document.createElement('h2'),info=document.createElement('p'),button=document.createElement('button'),download=document.createElement('button'),show=document.createElement('button');name.textContent=resource.label;info.textContent=resource.resource_id+' · v'+resource.version+' · '+resource.byte_length+' bytes · '+resource.state;
const path=pathFor(resource,list.grant_revision);button.textContent='检查元数据预览 / Preview';button.onclick=async()=>{try{const data=await(await get(path+'/preview')).json();if(generation===epoch)preview.textContent=JSON.stringify(data,null,2)}catch(e){if(generation===epoch)fail(e)}};
show.textContent='查看图片 / View image';show.dataset.action='image';show.disabled=!imageSupport(resource);show.title='仅本人点击后读取一张PNG/JPEG；本页限1MiB和4Mi像素，较大图片保留元数据及原有下载。';show.onclick=()=>showImage(resource,path,generation);
download.textContent='领取原文件 / Download';download.onclick=async()=>{try{const response=await get(path+'/original'),blob=await response.blob();if(generation!==epoch)return;const url=URL.createObjectURL(blob),link=document.createElement('a');link.href=url;link.download=resource.resource_id+(resource.media_type==='image/png'?'.png':'.jpg');link.click();setTimeout(()=>URL.revokeObjectURL(url),1000);status.textContent='原文件已交给浏览器下载；不代表内容认证或已公开。'}catch(e){if(generation===epoch)fail(e)}};
article.append(name,info,button,show,download);items.append(article)}}catch(e){if(generation===epoch)fail(e)}};
document.addEventListener('visibilitychange',()=>{if(document.hidden)clearImage();});
window.addEventListener('pagehide',()=>{epoch++;clearImage();key.value='';items.replaceChildren();preview.textContent='';});
</script></html>
""";
}
