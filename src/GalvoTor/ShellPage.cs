/*
 * Supplies the complete markup, styling and script for a single embedded web page that shows one
 * of six views at a time: sign-in, review, connected, record, close prompt and about. Each button
 * sends a command object such as {cmd:'request', name, password, destination} to the host through
 * the WebView2 postMessage channel. The host replies by calling window.melradorRender with a state
 * object that switches the view and fills in text. A one-second interval posts 'tick' so the host
 * gets a steady cue to resend state. A splash overlay plays for 2.6 s, or 1 s under reduced
 * motion, and is then removed from the page.
 */
namespace GalvoTor;

// Embedded local page. The display surface: it renders the facts handed to it
// and relays the user's actions to the host. It runs no script from anywhere
// but its own embedded source.
static class ShellPage {
	/// <summary>
	/// Returns a raw string literal with no $ prefix, so braces, quotes and CSS pass through
	/// verbatim, and its closing quotes sit at column zero, so no indentation is trimmed.
	/// melradorRender checks each state field on its own, so a partial update leaves everything
	/// else as it was. For integrity, undefined leaves the banners alone, while an empty string
	/// hides both of them. signinMessage writes the same text to the sign-in and connected message
	/// areas, styled by signinMessageKind with 'error' as the default. recordFacts rebuilds the
	/// record box from [label, value] pairs, and all text goes in through textContent. The drive*
	/// functions let the host read the view, password type and warning state, and set fields or
	/// click elements.
	/// </summary>
	public static string Html() => """
<!DOCTYPE html>
<html><head><meta charset="utf-8"><style>
:root{--bg:#0d1b2a;--bg2:#080c14;--cyan:#0ff6f7;--blue:#00d4ff;--purple:#7b2cbf;--text:#fefefe;--muted:#a0aec0;--warn:#ffb454;--danger:#ff8a7a;--panel:#12283d;--field:#0a1622;}
*{box-sizing:border-box;font-family:'Segoe UI','Helvetica Neue',Arial,sans-serif;}
body{margin:0;background:var(--bg);color:var(--text);}
.accent{height:3px;background:linear-gradient(to right,var(--cyan),var(--blue),var(--purple));}
header{display:flex;align-items:center;gap:12px;padding:16px 20px 6px;}
header img{width:48px;height:48px;}
.wordmark{font-size:16px;font-weight:700;letter-spacing:1px;}
.descriptor{font-size:12px;color:var(--muted);}
main{padding:10px 20px 4px;}
.view{display:none;}
.view.active{display:block;}
.title{font-size:22px;font-weight:700;margin:6px 0 10px;}
.status{font-size:26px;font-weight:700;color:var(--cyan);margin:6px 0 10px;}
.label{font-size:13px;color:var(--muted);margin:10px 0 3px;}
.value{font-size:14px;}
.fact{font-size:13px;}
.small{font-size:11px;color:var(--muted);}
.error{font-size:13px;color:var(--danger);min-height:16px;margin-top:10px;white-space:pre-wrap;}
.info{font-size:13px;color:var(--cyan);min-height:16px;margin-top:10px;white-space:pre-wrap;}
.panel{background:var(--bg2);border-radius:12px;padding:14px;margin:8px 0;}
input{width:100%;background:var(--field);color:var(--text);border:1px solid var(--panel);border-radius:8px;padding:9px 11px;font-size:14px;outline:none;}
input:focus{border-color:var(--blue);}
input[type=password]::-ms-reveal{display:none}
.pwrow{display:flex;gap:8px;}
.pwrow input{flex:1;}
.pwrow button{width:auto;margin-top:0;white-space:nowrap;}
button{background:var(--panel);color:var(--text);border:none;border-radius:8px;padding:10px 16px;font-size:14px;cursor:pointer;width:100%;margin-top:8px;}
button:hover{background:#1a3a56;}
button.primary{background:var(--cyan);color:var(--bg);font-weight:700;}
button.primary:hover{background:var(--blue);}
button.danger{background:transparent;color:var(--danger);border:1px solid var(--danger);}
.warning{display:none;font-size:14px;font-weight:700;color:var(--bg);background:var(--warn);border-radius:8px;padding:8px 12px;margin:8px 0;}
.warning.show{display:block;}
.integrity{display:none;font-size:14px;font-weight:700;color:var(--bg);background:var(--danger);border-radius:8px;padding:8px 12px;margin:8px 0;}
.integrity.show{display:block;}
footer{display:flex;align-items:center;gap:8px;padding:10px 16px;}
.tagline{font-size:12px;color:var(--cyan);flex:1;}
footer button{width:auto;margin:0;padding:6px 12px;font-size:12px;}
.center{text-align:center;}
.splash{position:fixed;inset:0;z-index:10;display:flex;flex-direction:column;align-items:center;justify-content:center;background:radial-gradient(120% 95% at 50% 36%,#0d1b2a 0%,#080c14 78%);animation:k-splashfade 2.6s ease-out both;}
@keyframes k-splashfade{0%,84%{opacity:1}100%{opacity:0}}
.markwrap{position:relative;width:216px;height:216px;display:flex;align-items:center;justify-content:center}
.eclipse{position:relative;width:188px;height:188px;flex:none}
.corona{position:absolute;inset:-13%;border-radius:50%;background:radial-gradient(circle,rgba(0,212,255,.5) 52%,rgba(123,44,191,.32) 66%,rgba(0,212,255,0) 74%);filter:blur(10px);animation:k-corona 2.6s ease-out both}
@keyframes k-corona{0%{opacity:0;transform:scale(.82)}30%{opacity:.35;transform:scale(.94)}48%{opacity:.95;transform:scale(1.06)}62%{opacity:.7;transform:scale(1)}100%{opacity:.8;transform:scale(1.02)}}
.disc{position:absolute;inset:0;border-radius:50%;overflow:hidden;background:#04070d}
.sun{position:absolute;inset:0;border-radius:50%;background:conic-gradient(from -90deg,#0ff6f7 0deg,#00d4ff 70deg,#3d7bff 140deg,#7b2cbf 215deg,#2a1b5e 285deg,#0ff6f7 360deg);animation:k-sun 2.6s ease-out both}
@keyframes k-sun{0%{opacity:0;transform:scale(.92)}14%,100%{opacity:1;transform:scale(1)}}
.moon{position:absolute;inset:1.6%;border-radius:50%;background:radial-gradient(circle at 38% 34%,#0a1420 0%,#04070d 62%,#02040a 100%);animation:k-moon 2.6s ease-out both}
@keyframes k-moon{0%{transform:translate(-108%,-7%)}10%{transform:translate(-96%,-6%)}46%,100%{transform:translate(0,0)}}
.flare{position:absolute;left:63%;top:13%;width:27%;height:27%;pointer-events:none;animation:k-flare 2.6s ease-out both}
@keyframes k-flare{0%,44%{opacity:0;transform:scale(.15) rotate(0deg)}55%{opacity:1;transform:scale(1.3) rotate(22deg)}65%{opacity:1;transform:scale(.94) rotate(10deg)}79%{opacity:1;transform:scale(1.1) rotate(14deg)}100%{opacity:1;transform:scale(1) rotate(12deg)}}
.markimg{position:absolute;inset:0;width:100%;height:100%;border-radius:50%;object-fit:cover;animation:k-official 2.6s ease-out both}
@keyframes k-official{0%,57%{opacity:0}74%,100%{opacity:1}}
.ring{position:absolute;inset:0;transform:rotate(-90deg)}
.ring circle{fill:none;stroke:url(#splashGrad);stroke-width:2.5;stroke-linecap:round;stroke-dasharray:653.45;animation:k-ring 2.6s ease-out both}
@keyframes k-ring{0%{stroke-dashoffset:653.45;opacity:0}4%{opacity:1}35%,100%{stroke-dashoffset:0;opacity:1}}
.sword{margin-top:26px;font-size:34px;font-weight:700;letter-spacing:.3em;animation:k-word 2.6s ease-out both}
@keyframes k-word{0%,16%{opacity:0;letter-spacing:.58em;filter:blur(5px)}42%,100%{opacity:1;letter-spacing:.3em;filter:blur(0)}}
.shair{margin-top:20px;width:210px;height:1px;background:linear-gradient(90deg,var(--cyan),var(--blue),var(--purple));animation:k-line 2.6s ease-out both}
@keyframes k-line{0%,32%{opacity:0;transform:scaleX(.2)}52%,100%{opacity:.85;transform:scaleX(1)}}
.sslot{margin-top:20px;display:flex;align-items:center;gap:14px;animation:k-slot 2.6s ease-out both}
.sslot img{width:56px;height:56px;border-radius:14px}
.sslot .aname{font-size:21px;font-weight:600}
.sslot .aver{font-size:12.5px;color:var(--muted);margin-top:3px}
@keyframes k-slot{0%,36%{opacity:0;transform:translateY(10px)}56%,100%{opacity:1;transform:translateY(0)}}
.stag{margin-top:22px;font-size:13px;letter-spacing:.26em;color:var(--muted);animation:k-tag 2.6s ease-out both}
@keyframes k-tag{0%,49%{opacity:0}67%,100%{opacity:1}}
@media (prefers-reduced-motion: reduce){.splash{animation-duration:1s}.markimg,.ring circle,.sword,.shair,.sslot,.stag,.corona,.sun,.moon,.flare{animation:none}.markimg{opacity:1}.ring circle{stroke-dashoffset:0}.sword,.shair,.sslot,.stag{opacity:1}.corona,.sun,.moon,.flare{opacity:0}}
</style></head><body>
<div class="splash" id="splash">
<div class="markwrap">
<svg class="ring" viewBox="0 0 216 216"><defs><linearGradient id="splashGrad" x1="0" y1="0" x2="1" y2="1"><stop offset="0" stop-color="#0ff6f7"/><stop offset=".55" stop-color="#00d4ff"/><stop offset="1" stop-color="#7b2cbf"/></linearGradient></defs><circle cx="108" cy="108" r="104"></circle></svg>
<div class="eclipse">
<div class="corona" aria-hidden="true"></div>
<div class="disc" aria-hidden="true"><div class="sun"></div><div class="moon"></div></div>
<svg class="flare" viewBox="0 0 60 60" aria-hidden="true"><g stroke="#aefcff" stroke-width="2" stroke-linecap="round" opacity=".9"><line x1="30" y1="2" x2="30" y2="58"/><line x1="2" y1="30" x2="58" y2="30"/><line x1="11" y1="11" x2="49" y2="49" opacity=".55"/><line x1="49" y1="11" x2="11" y2="49" opacity=".55"/></g><path d="M30 8 L34 26 L52 30 L34 34 L30 52 L26 34 L8 30 L26 26 Z" fill="#eaffff"/><circle cx="30" cy="30" r="4.5" fill="#ffffff"/></svg>
<img class="markimg" src="eclipse-mark.png" alt="">
</div>
</div>
<div class="sword">PELRANOR</div>
<div class="shair"></div>
<div class="sslot"><img src="icon-512.png" alt=""><div><div class="aname">CymeVik</div><div class="aver">Version 0.1.7</div></div></div>
<div class="stag">Provenance. Governance. Proof.</div>
</div>
<div class="accent"></div>
<header><img src="icon-512.png" alt=""><div>
<div class="wordmark">CYMEVIK</div>
<div class="descriptor">Mandate-bound remote access</div></div></header>
<main>
<section id="view-signin" class="view active">
<div class="title">Connect</div>
<div class="label" style="margin-top:0">Your password is checked before anything connects. It never reaches the tunnel.</div>
<div class="label">Name</div><input id="nameEntry" type="text" maxlength="64" placeholder="Your name">
<div class="label">Password</div><div class="pwrow"><input id="passwordEntry" type="password" placeholder="Your password"><button id="passwordToggle" type="button">Show</button></div>
<div class="label">Where to</div><input id="destEntry" type="text" placeholder="Where this session should reach">
<div id="signinMessage" class="error"></div>
<button id="requestButton" class="primary">Request session</button>
</section>
<section id="view-review" class="view">
<div class="title">Check this request</div>
<div class="panel">
<div class="label" style="margin-top:0">Who is asking</div><div class="value" id="reviewWho"></div>
<div class="label">What</div><div class="value" id="reviewWhat"></div>
<div class="label">Where</div><div class="value" id="reviewWhere"></div>
<div class="label">For how long</div><div class="value" id="reviewHowlong"></div>
</div>
<button id="approveButton" class="primary">Approve and connect</button>
<button id="backFromReview">Back</button>
</section>
<section id="view-connected" class="view">
<div class="status">Connected</div>
<div id="integrityBanner" class="integrity"></div>
<div id="warningBanner" class="warning"></div>
<div class="panel">
<div class="label" style="margin-top:0">Where</div><div class="value" id="connWhere"></div>
<div class="label">Permission</div><div class="value" id="connPermission"></div>
<div class="label">Session ends</div><div class="value" id="connEnds"></div>
<div class="label">Time left</div><div class="value" id="connLeft"></div>
</div>
<div id="connMessage" class="error"></div>
<button id="recordButton">Session record</button>
<button id="revokeButton" class="danger">Revoke session</button>
</section>
<section id="view-record" class="view">
<div class="title">Session record</div>
<div id="recordIntegrityBanner" class="integrity"></div>
<div class="label" style="margin-top:0">Facts about this session — what permission held it, where it reached, and how it ended. Nothing about what crossed the tunnel is recorded, here or anywhere.</div>
<div class="panel" id="recordBox"></div>
<button id="backFromRecord">Back</button>
</section>
<section id="view-close_prompt" class="view">
<div class="title">Session still connected</div>
<div class="warning show">A session is still connected. Closing now without ending it would leave the session running on the server until it expires or is revoked. End the session and close, or cancel and stay connected.</div>
<button id="closeEndButton" class="danger">End session and close</button>
<button id="closeCancelButton">Cancel</button>
</section>
<section id="view-about" class="view center">
<img src="icon-512.png" style="width:96px;height:96px" alt="">
<div class="title">CymeVik</div>
<div class="value">Version 0.1.7 — Windows client</div>
<div class="label">Mandate-bound remote access for PelraNor Technologies LLC.</div>
<div class="label" style="color:var(--cyan)">No permission, no route.</div>
<div class="small">© PelraNor Technologies LLC — Proprietary · Company Intellectual Property</div>
<button id="closeAbout">Close</button>
</section>
</main>
<footer><div class="tagline">No permission, no route.</div>
<div class="small">v0.1.7</div>
<button id="aboutButton">About</button></footer>
<script>
// PelraNor standard splash, an animated eclipse: the mark stack above
// layers corona / sun / moon / flare beneath the official mark PNG,
// which crossfades in at 57-74% so the hold frame is the exact official
// mark; reduced motion rests on that hold frame. Audio hook at the
// opening beat: the Two-Tone Mark sting (foundation at 0.00s = this beat,
// A3 bell at 0.90s as the ring closes, D4 bell at 1.55s on the tagline),
// an OGG Vorbis file that Chromium plays natively, embedded as a data URI
// by the host like the mark. Reduced motion skips the sound.
var splashAudioSrc='splash-a-two-tone-mark.ogg';
var splashReduced=window.matchMedia&&window.matchMedia('(prefers-reduced-motion: reduce)').matches;
// The play() outcome is recorded, never swallowed - the host's
// drive mode reads it back via window.driveSplashAudioOutcome()
// into the launch evidence, so the splash claim rests on a played
// outcome, not asset presence.
window.__splashAudioOutcome='not-attempted';
function splashAudioHook(){ if(splashAudioSrc&&!splashReduced){ try{ var p=new Audio(splashAudioSrc).play(); if(p&&p.then){ p.then(function(){ window.__splashAudioOutcome='played'; }, function(err){ window.__splashAudioOutcome='rejected:'+((err&&err.name)||'unknown'); }); } else { window.__splashAudioOutcome='played'; } }catch(e){ window.__splashAudioOutcome='error'; } } else { window.__splashAudioOutcome=splashReduced?'skipped-reduced-motion':'no-source'; } }
window.driveSplashAudioOutcome=function(){ return window.__splashAudioOutcome||'pending'; };
splashAudioHook();
setTimeout(function(){ var s=document.getElementById('splash'); if(s) s.remove(); }, splashReduced?1000:2600);
function post(cmd, extra){ window.chrome.webview.postMessage(Object.assign({cmd:cmd}, extra||{})); }
document.getElementById('requestButton').onclick=function(){
  post('request',{name:document.getElementById('nameEntry').value.trim(),
    password:document.getElementById('passwordEntry').value,
    destination:document.getElementById('destEntry').value.trim()});
  document.getElementById('passwordEntry').value=''; };
// The password visibility control is the product's own. The host's
// built-in reveal is suppressed in CSS above; this branded toggle is
// always available, flips the field type, and never focuses the
// field - value and caret untouched.
document.getElementById('passwordToggle').onclick=function(){
  var e=document.getElementById('passwordEntry');
  e.type=(e.type==='password')?'text':'password';
  this.textContent=(e.type==='password')?'Show':'Hide'; };
document.getElementById('approveButton').onclick=function(){ post('approve'); };
document.getElementById('revokeButton').onclick=function(){ post('revoke'); };
document.getElementById('recordButton').onclick=function(){ post('record'); };
document.getElementById('backFromRecord').onclick=function(){ post('back_from_record'); };
document.getElementById('backFromReview').onclick=function(){ post('show',{view:'signin'}); };
document.getElementById('aboutButton').onclick=function(){ post('show',{view:'about'}); };
document.getElementById('closeAbout').onclick=function(){ post('about_close'); };
document.getElementById('closeEndButton').onclick=function(){ post('close_end'); };
document.getElementById('closeCancelButton').onclick=function(){ post('close_cancel'); };
setInterval(function(){ post('tick'); }, 1000);
var currentView='signin';
function show(view){ currentView=view;
  document.querySelectorAll('.view').forEach(function(v){ v.classList.remove('active'); });
  document.getElementById('view-'+view).classList.add('active'); }
window.melradorRender=function(s){
  if(s.view) show(s.view);
  if(s.integrity!==undefined){ ['integrityBanner','recordIntegrityBanner'].forEach(function(id){
    var b=document.getElementById(id);
    if(s.integrity){ b.textContent=s.integrity; b.classList.add('show'); }
    else { b.classList.remove('show'); } }); }
  if(s.signinMessage!==undefined){ ['signinMessage','connMessage'].forEach(function(id){ var el=document.getElementById(id);
    el.textContent=s.signinMessage; el.className=s.signinMessageKind||'error'; }); }
  if(s.review){ document.getElementById('reviewWho').textContent=s.review.who;
    document.getElementById('reviewWhat').textContent=s.review.what;
    document.getElementById('reviewWhere').textContent=s.review.where;
    document.getElementById('reviewHowlong').textContent=s.review.howlong; }
  if(s.connected){ document.getElementById('connWhere').textContent=s.connected.where;
    document.getElementById('connPermission').textContent=s.connected.permission;
    document.getElementById('connEnds').textContent=s.connected.ends;
    document.getElementById('connLeft').textContent=s.connected.left;
    var w=document.getElementById('warningBanner');
    if(s.connected.warning){ w.textContent=s.connected.warning; w.classList.add('show'); }
    else { w.classList.remove('show'); } }
  if(s.recordFacts){ var box=document.getElementById('recordBox'); box.innerHTML='';
    s.recordFacts.forEach(function(f){ var d=document.createElement('div');
      var l=document.createElement('div'); l.className='label'; l.style.marginTop='2px'; l.textContent=f[0];
      var v=document.createElement('div'); v.className='fact'; v.textContent=f[1];
      d.appendChild(l); d.appendChild(v); box.appendChild(d); }); }
};
window.driveGetView=function(){ return currentView; };
window.drivePasswordType=function(){ return document.getElementById('passwordEntry').type; };
window.driveWarningVisible=function(){ return document.getElementById('warningBanner').classList.contains('show'); };
window.driveSet=function(id, value){ document.getElementById(id).value=value; };
window.driveClick=function(id){ document.getElementById(id).click(); };
</script></body></html>
""";
}
