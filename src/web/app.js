import { T } from "./strings.js";

// The screens are drawn again from this state on every message but a tick; a tick only moves
// the meters, the song's position and the take's time.
const $ = (s) => document.querySelector(s);
const esc = (s) => String(s ?? "").replace(/[&<>"]/g, (c) => `&#${c.charCodeAt(0)};`);
const bdi = (s) => `<bdi>${esc(s)}</bdi>`; // a name keeps its own direction inside Arabic
const fmt = (s) => (s = Math.max(0, Math.floor(s || 0)), `${Math.floor(s / 60)}:${String(s % 60).padStart(2, "0")}`);
// What the host's Cfg takes for a key never saved.
const D = { vol: 100, clean: false, guard: true, echoCut: true, hearing: false, bass: 0, mid: 0, treble: 0, fx: "",
  fxAmount: 80, musicVol: 70, duck: true, delay: "", inKey: "", outKey: "", phoneAddr: "", theme: "system" };

const init = JSON.parse(MFA.init());
let st = init, S = init.settings || {}, devs = init.devices, recs = init.recs, dark = init.systemDark;
let tab = "home", sheet = "", note = null, link = "", addr = "", armed = "";
const g = (k) => S[k] ?? D[k];
const lang = () => (S.lang || init.sysLang) == "ar" ? "ar" : "en";
const t = (k, d) => (T[lang()][k] ?? k).replace("%", d);
const set = (k, v) => { S[k] = v; MFA.set({ [k]: v }); };
const btn = (act, v, label, cls = "") => `<button class="${cls}" data-act="${act}" data-v="${esc(v)}">${label}</button>`;
const list = (w) => devs?.[w == "in" ? "inputs" : "outputs"] || [];
const key = (w) => (w == "in" ? "inKey" : "outKey");
const phone = () => { const p = st.phone || {}; return t("ph_" + (p.state || "off")) + (p.name ? " · " + bdi(p.name) : ""); };

function devName(w) {
  const k = g(key(w)), d = list(w).find((d) => d.key == k);
  return k == "phone" ? t("phoneIn") : d ? bdi(d.name) : t("def");
}

const chk = (k) => `<label class="chk"><input type="checkbox" data-k="${k}"${g(k) ? " checked" : ""}><span>${t(k)}<small>${t(k + "_")}</small></span></label>`;
const rng = (k, lo, hi, u) => `<label class="rng"><span>${t(k)}</span><input type="range" min="${lo}" max="${hi}" value="${g(k)}" data-k="${k}" data-u="${u}"><output>${g(k)}${u}</output></label>`;
const seg = (k, vs, lab, cur = g(k)) => `<div class="seg">${vs.map((v) =>
  `<button data-act="seg" data-k="${k}" data-v="${v}" aria-pressed="${cur == v}">${lab(v)}</button>`).join("")}</div>`;

const views = {
  home: () => `<button id="big" class="${st.wanted ? "on" : ""}" data-act="big">${t(st.wanted ? "stop" : "goLive")}</button>
<p id="stateSub">${t(!st.wanted ? "sub0" : st.live ? "subLive" : st.error ? "subErr" : "subStart")}</p>
<section><div class="meter"><span>${t("mIn")}</span><i><b id="mIn"></b></i></div>
<div class="meter"><span>${t("mOut")}</span><i><b id="mOut"></b></i></div></section>
<button class="row" data-act="pick" data-w="in"><small>${t("inp")}</small>${devName("in")}</button>
<button class="row" data-act="pick" data-w="out"><small>${t("outp")}</small>${devName("out")}</button>
<button class="row" data-act="setupPhone"><small>${t("phoneMic")}</small>${phone()}</button>`,

  sound: () => `<section>${rng("vol", 0, 300, "%")}${chk("clean")}${chk("guard")}${chk("echoCut")}${chk("hearing")}</section>
<section><h2>${t("tone")}</h2>${rng("bass", -12, 12, " dB")}${rng("mid", -12, 12, " dB")}${rng("treble", -12, 12, " dB")}</section>
<section><h2>${t("fx")}</h2>${seg("fx", ["", "deep", "high", "robot", "echo", "hall"], (v) => t("fx_" + v))}${rng("fxAmount", 0, 100, "%")}</section>
<section><h2>${t("delay")}</h2>${seg("delay", ["", "steady"], (v) => t("delay_" + v))}</section>`,

  music: () => {
    const m = st.music || {};
    const song = !m.title && !m.has ? `<p class="dim">${t("noSong")}</p>`
      : `<p><b>${bdi(m.title)}</b> <span id="pos" class="dim" dir="ltr">${fmt(m.pos)} / ${fmt(m.dur)}</span></p>` +
        (m.failed ? `<p class="warn">${t("failed")}</p>` : m.has ? `<input id="seek" type="range" min="0" max="${m.dur}" step="0.1" value="${m.pos}">` : `<p class="dim">${t("opening")}</p>`) +
        `<div class="acts">${m.has ? btn("music", m.playing ? "pause" : "play", t(m.playing ? "pause" : "play")) + btn("music", "stop", t("stopM")) : ""}${btn("music", "forget", t("forget"))}</div>`;
    return `<section>${btn("music", "pick", t("pick"))}
<form data-form="link"><input id="link" type="url" dir="auto" value="${esc(link)}" placeholder="${t("linkPh")}"><button type="submit">${t("playLink")}</button></form></section>
<section>${song}</section><section>${rng("musicVol", 0, 150, "%")}${chk("duck")}</section>`;
  },

  record: () => `<section class="rec">${btn("rec", st.rec ? "stop" : "start", t(st.rec ? "recStop" : "recStart"), st.rec ? "on" : "")}<span id="recTime">${st.rec ? fmt(st.recSec) : ""}</span></section>
<h2>${t("takes")}</h2>${recs?.length ? recs.map((r) => `<section><b>${bdi(r.name)}</b>
<small>${new Date(r.time).toLocaleString(lang())} · ${fmt(r.sec)}</small><div class="acts">${btn("play", r.name, t(st.previewing == r.name ? "stopT" : "playT"))}${btn("show", r.name, t("show"))}${btn("save", r.name, t("save"))}${btn("del", r.name, t(armed == r.name ? "sure" : "del"), armed == r.name ? "warn" : "")}</div></section>`).join("")
    : `<p class="dim">${t("noTakes")}</p>`}`,

  settings: () => `<section><h2>${t("lang")}</h2>${seg("lang", ["en", "ar"], (v) => (v == "en" ? "English" : "العربية"), lang())}
<h2>${t("theme")}</h2>${seg("theme", ["system", "light", "dark"], (v) => t("th_" + v))}</section>
<section><h2>${t("about")}</h2>MicFlow ${esc(init.version)}<div class="acts">${btn("open", "site", t("site"))}${btn("open", "appinfo", t("appinfo"))}</div></section>
${btn("quit", "", t("quit"))}`,
};

function sheetHtml() {
  if (sheet == "phone") return `<h2>${t("phoneMic")}</h2><p>${t("phoneHow")}</p><p><b>${phone()}</b> <span dir="ltr">${esc(st.phone?.addr)}</span></p>
<form data-form="phone"><input id="addr" dir="ltr" value="${esc(addr)}" placeholder="192.168.1.20:8765"><button type="submit">${t("connect")}</button></form>
<div class="acts">${btn("find", "", t("find"))}${btn("closeSheet", "", t("close"))}</div>`;
  const rows = [{ key: "", name: t("def") }, ...list(sheet).map((d) => ({ key: d.key, name: bdi(d.name), kind: d.kind }))];
  if (sheet == "in") rows.push({ key: "phone", name: t("phoneIn") });
  return `<h2>${t(sheet == "in" ? "inp" : "outp")}</h2><div role="listbox">${rows.map((r) =>
    `<button role="option" aria-selected="${g(key(sheet)) == r.key}" data-act="choose" data-v="${esc(r.key)}">${r.name}<small>${esc(r.kind)}</small></button>`).join("")}</div>
<div class="acts">${btn("closeSheet", "", t("close"))}</div>`;
}

function noteHtml() {
  const perm = note.k == "err" && note.d == "permission";
  return `<span>${esc(perm ? t("n_perm") : t("n_" + note.k, note.d))}</span>${perm || note.k == "silent" ? btn("ask", "mic", t("micSet")) : ""}${btn("hideNote", "", "×")}`;
}

function render() {
  const h = document.documentElement, th = g("theme"), f = document.activeElement?.id;
  Object.assign(h, { lang: lang(), dir: lang() == "ar" ? "rtl" : "ltr" });
  h.dataset.plat = init.platform;
  h.dataset.theme = th == "dark" || (th != "light" && dark) ? "dark" : "light";
  $("#tabs").innerHTML = Object.keys(views).map((v) => `<button class="tab" data-act="go" data-v="${v}" aria-current="${v == tab}">${t(v)}</button>`).join("");
  $("#note").innerHTML = note ? noteHtml() : "";
  $("#note").hidden = !note;
  $("#screen").innerHTML = views[tab]();
  $("#sheet").innerHTML = sheet ? `<div class="box">${sheetHtml()}</div>` : "";
  $("#sheet").hidden = !sheet;
  if (f) $("#" + f)?.focus();
}

function tick(m) {
  const shape = (o) => [o.wanted, o.live, o.previewing, o.music?.playing, o.music?.has].join();
  const again = shape(m) != shape(st), mu = m.music || {};
  Object.assign(st, { wanted: m.wanted, live: m.live, previewing: m.previewing, music: mu });
  if (again) render();
  // Peaks on a 60 dB scale.
  for (const [id, p] of [["#mIn", m.in], ["#mOut", m.out]]) {
    const b = $(id);
    if (b) b.style.width = Math.min(100, Math.max(0, (60 + 20 * Math.log10(p || 0)) * 5 / 3)) + "%";
  }
  const pos = $("#pos"), sk = $("#seek"), rt = $("#recTime");
  if (pos) pos.textContent = `${fmt(mu.pos)} / ${fmt(mu.dur)}`;
  if (sk && !sk.matches(":active")) { sk.max = mu.dur; sk.value = mu.pos; }
  if (rt) rt.textContent = st.rec ? fmt(m.recSec) : "";
}

window.MF_on = (text) => {
  const m = JSON.parse(text);
  switch (m.type) {
    case "tick": return tick(m);
    case "state":
      Object.assign(st, m);
      S = m.settings || S;
      if (m.event == "error") note = { k: "err", d: m.detail || m.error };
      if (m.event == "guard") note = { k: "guard", d: m.detail };
      if (m.event == "silent") note = m.detail == "true" ? { k: "silent" } : note?.k == "silent" ? null : note;
      if (m.event == "live" && note?.k == "err") note = null;
      break;
    case "devices": devs = m.devices; break;
    case "phone": st.phone = m.phone; break;
    case "system": dark = m.dark; break;
    case "preview": st.previewing = m.name; break;
    case "previewEnd": st.previewing = ""; break;
    case "recSaved": recs = m.list; break;
    case "saved": note = { k: m.ok ? "saved" : "notSaved" }; break;
  }
  render();
};

document.addEventListener("click", (e) => {
  if (e.target.id == "sheet") sheet = "";
  const el = e.target.closest("[data-act]"), { act, v, w, k } = el?.dataset || {};
  switch (act) {
    case "go": tab = v; armed = ""; break;
    case "big": st.wanted ? MFA.stop() : MFA.start(); return;
    case "pick": sheet = w; devs = JSON.parse(MFA.devices()); break;
    case "setupPhone": sheet = "phone"; addr ||= g("phoneAddr"); break;
    case "closeSheet": sheet = ""; break;
    case "choose": set(key(sheet), v); sheet = ""; break;
    case "find": set("inKey", "phone"); MFA.phone("find"); return;
    case "seg": set(k, v); break;
    case "music": MFA.music(v); return;
    case "rec": recs = JSON.parse(MFA.rec(v)); return;
    case "play":
      if (st.previewing == v) { MFA.rec("stopPlay"); st.previewing = ""; } else MFA.rec("play", v);
      break;
    case "show": MFA.rec("share", v); return;
    case "save": MFA.rec("save", v); return;
    case "del": armed = armed == v ? (recs = JSON.parse(MFA.rec("delete", v)), "") : v; break;
    case "ask": MFA.ask(v); return;
    case "open": MFA.open(v); return;
    case "quit": MFA.quit(); return;
    case "hideNote": note = null; break;
    default: if (e.target.id != "sheet") return;
  }
  render();
});

document.addEventListener("submit", (e) => {
  e.preventDefault();
  if (e.target.dataset.form == "link") {
    if (MFA.link(link = $("#link").value)) link = ""; else note = { k: "badLink" };
  } else {
    set("inKey", "phone");
    MFA.phone("connect", addr = $("#addr").value);
  }
  render();
});

document.addEventListener("input", (e) => {
  const i = e.target;
  if (i.id == "link") link = i.value;
  if (i.id == "addr") addr = i.value;
  if (i.dataset.u) i.nextElementSibling.value = i.value + i.dataset.u;
});

document.addEventListener("keydown", (e) => { if (e.key == "Escape" && sheet) { sheet = ""; render(); } });

// Sent once a slider is let go, not on every step of a drag.
document.addEventListener("change", (e) => {
  const i = e.target, k = i.dataset.k;
  if (i.id == "seek") MFA.music("seek", i.value);
  else if (k) set(k, i.type == "checkbox" ? i.checked : Number(i.value));
});

render();
