// Ralrorex X side panel: sends the open page and the person's request to Ralrorex (XSession), shows
// progress, steps and the streamed answer, and answers the app's requests for the browser.
import { connect, snapshotTab, showEntry, answer } from "./tools.js";

const $ = (id) => document.getElementById(id);
const options = ["research", "recheck", "web", "browse", "remember", "vision", "verify"];
let port = null;
let task = "find";
let run = null;       // { id, task, query, ctx, live }
let history = [];     // the Ask conversation: { role, text }
let lastText = "";

// ----------------------------------------------------------------------------- connection

function ensurePort() {
  if (port) return port;
  port = connect(onMessage, (error) => {
    port = null;
    $("status").textContent = /not found|forbidden/i.test(error)
      ? "Ralrorex X is not registered with this browser: turn on Ralrorex X in Ralrorex (General), then reopen this panel."
      : "Disconnected from Ralrorex." + (error ? " (" + error + ")" : "");
    if (run) finish();
  });
  port.postMessage({ type: "hello" });
  return port;
}

async function onMessage(msg) {
  switch (msg.type) {
    case "hello": return hello(msg);
    case "unavailable":
      $("status").textContent = "Ralrorex is not running and could not be started. Start Ralrorex, then try again.";
      return;
    case "speaking":
      $("speak").classList.toggle("hidden", msg.on);
      $("stopSpeak").classList.toggle("hidden", !msg.on);
      return;
    case "error":
      if (!msg.id || msg.id === run?.id) { show(msg.message || "Something went wrong.", "error"); if (msg.id) finish(); }
      return;
  }
  if (await answer(port, msg, run?.id === msg.id ? run.ctx : { ask: null, remember: false })) return;
  if (msg.id !== run?.id) return;
  switch (msg.type) {
    case "progress":
      $("progress").textContent = `${stageName(msg.stage)} ${msg.total > 1 ? `${Math.min(msg.done + 1, msg.total)}/${msg.total}` : ""} ${msg.detail || ""}`;
      break;
    case "step":
      if (msg.kind !== "answer" || msg.text) addStep(`${msg.kind}: ${msg.text || ""}`, msg.url);
      break;
    case "partial":
      if (!run.live) { $("output").replaceChildren(); run.live = card(""); }
      run.live.textContent += msg.text;
      break;
    case "result":
      result(msg);
      finish();
      break;
  }
}

function hello(msg) {
  $("status").textContent = "Connected to Ralrorex " + (msg.version || "") + ".";
  chrome.storage.local.get("options").then(({ options: saved = {} }) => {
    $("model").replaceChildren(...(msg.models || []).map((m) => new Option(m.name, m.id)));
    $("model").value = saved.model ?? msg.selected ?? "";
  });
}

const stageName = (s) => ({ plan: "Planning…", find: "Checking entries", search: "Looking up on the web", read: "Reading", write: "Writing…", web: "Searching the web:", fetch: "Opening pages", translate: "Translating" })[s] || s;

// ----------------------------------------------------------------------------- running a request

async function start() {
  const query = $("query").value.trim();
  if (task !== "summary" && task !== "translate" && !query) { $("query").focus(); return; }
  const [tab] = await chrome.tabs.query({ active: true, currentWindow: true });
  const page = tab ? await snapshotTab(tab) : null;
  const id = crypto.randomUUID();
  const chosen = Object.fromEntries(options.map((o) => [o, $(o).checked]));
  const { memory = [] } = await chrome.storage.local.get("memory");

  const message = { type: "run", id, task, query, lang: $("lang").value, model: $("model").value, page };
  if (task === "find") Object.assign(message, { research: chosen.research, read: chosen.recheck });
  if (task === "ask") Object.assign(message, {
    history, web: chosen.web, browse: chosen.web && chosen.browse, remember: chosen.remember, vision: chosen.vision,
    verify: chosen.verify, memory: chosen.remember ? memory : [],
  });

  run = { id, task, query, ctx: { pageTabId: tab?.id, remember: chosen.remember, ask: askPerson }, live: null };
  $("output").replaceChildren();
  $("steps").replaceChildren();
  $("progress").textContent = "Working…";
  $("run").classList.add("hidden");
  $("cancel").classList.remove("hidden");
  $("speakBar").classList.add("hidden");
  ensurePort().postMessage(message);
}

function finish() {
  run = null;
  $("progress").textContent = "";
  $("question").classList.add("hidden");
  $("run").classList.remove("hidden");
  $("cancel").classList.add("hidden");
}

function result(msg) {
  $("output").replaceChildren();
  if (msg.matches) {
    show(`${msg.matches.length} of ${msg.total} entries match.`);
    for (const m of msg.matches) {
      const el = card(`${m.verdict === "yes" ? "✔" : "?"} ${m.title || m.text}\n${m.reason || ""}`, m.verdict === "yes" ? "yes" : "maybe");
      el.classList.add("match");
      el.title = m.text;
      if (m.link) el.append("\n", link(m.link, m.link));
      if (m.source) el.append("\nSource: ", link(m.source.title || m.source.url, m.source.url));
      el.onclick = () => chrome.tabs.query({ active: true, currentWindow: true })
        .then(([tab]) => chrome.scripting.executeScript({ target: { tabId: tab.id }, func: showEntry, args: [m.id] })).catch(() => {});
    }
    return;
  }
  lastText = msg.text || "";
  card(lastText);
  if (msg.sources?.length) {
    const list = card("Sources:");
    for (const s of msg.sources) list.append("\n", `[${s.n}] `, link(s.title || s.url, s.url));
  }
  if (run.task === "ask") history.push({ role: "user", text: run.query }, { role: "assistant", text: lastText });
  $("speakBar").classList.remove("hidden");
}

/** The app asks the person something and waits: shown with a field and Continue. */
function askPerson(question) {
  $("questionText").textContent = question;
  $("questionAnswer").value = "";
  $("question").classList.remove("hidden");
  return new Promise((resolve) => {
    $("questionSend").onclick = () => { $("question").classList.add("hidden"); resolve($("questionAnswer").value.trim()); };
  });
}

// ----------------------------------------------------------------------------- view helpers

function card(text, kind) {
  const el = document.createElement("div");
  el.className = "card" + (kind ? " " + kind : "");
  el.textContent = text;
  if (kind === "error") el.style.borderColor = "#c33";
  $("output").append(el);
  return el;
}

const show = (text, kind) => card(text, kind);

function link(text, url) {
  const a = document.createElement("a");
  a.textContent = text;
  a.href = url;
  a.target = "_blank";
  a.onclick = (e) => e.stopPropagation();
  return a;
}

function addStep(text, url) {
  const el = document.createElement("div");
  el.textContent = "• " + text;
  if (url) el.title = url;
  $("steps").append(el);
}

function chooseTask(name) {
  task = name;
  for (const b of document.querySelectorAll(".tabs button")) b.classList.toggle("on", b.dataset.task === name);
  $("runForm").classList.toggle("hidden", name === "watch");
  $("watchForm").classList.toggle("hidden", name !== "watch");
  $("findOptions").classList.toggle("hidden", name !== "find");
  $("askOptions").classList.toggle("hidden", name !== "ask");
  $("query").classList.toggle("hidden", name === "translate");
  $("query").placeholder = { find: "What are you looking for on this page?", summary: "Optional: what the summary should focus on", ask: "Ask about this page, or give a task (with Research on)" }[name] || "";
  if (name === "watch") renderSchedules();
}

// ----------------------------------------------------------------------------- watches and reports

async function renderSchedules() {
  const { schedules = [] } = await chrome.storage.local.get("schedules");
  $("schedules").replaceChildren(...schedules.map((s) => {
    const el = document.createElement("div");
    el.className = "card";
    el.textContent = `${s.kind === "report" ? "Report" : "Watch"}: ${s.title || s.query} · every ${s.hours} h`
      + (s.last ? `\nLast: ${new Date(s.last).toLocaleString()} — ${s.summary || s.error || ""}` : "");
    const now = document.createElement("button");
    now.textContent = "Run now";
    now.onclick = () => chrome.runtime.sendMessage({ type: "runSchedule", id: s.id });
    const remove = document.createElement("button");
    remove.textContent = "Delete";
    remove.onclick = () => chrome.storage.local.set({ schedules: schedules.filter((x) => x.id !== s.id) });
    el.append("\n", now, remove);
    return el;
  }));
}

async function addSchedule() {
  const query = $("wQuery").value.trim();
  if (!query) return;
  const { schedules = [] } = await chrome.storage.local.get("schedules");
  schedules.push({
    id: crypto.randomUUID(), kind: $("wKind").value, title: $("wTitle").value.trim(), query,
    condition: $("wCondition").value.trim(), hours: Math.max(1, Number($("wHours").value) || 24), previous: "",
  });
  await chrome.storage.local.set({ schedules });
  $("wQuery").value = $("wTitle").value = $("wCondition").value = "";
}

// ----------------------------------------------------------------------------- wiring

async function saveOptions() {
  const saved = Object.fromEntries(options.map((o) => [o, $(o).checked]));
  await chrome.storage.local.set({ options: { ...saved, model: $("model").value, lang: $("lang").value } });
}

for (const b of document.querySelectorAll(".tabs button")) b.onclick = () => chooseTask(b.dataset.task);
$("run").onclick = start;
$("cancel").onclick = () => { if (run) { port?.postMessage({ type: "cancel", id: run.id }); finish(); } };
$("newChat").onclick = () => { history = []; $("output").replaceChildren(); };
$("speak").onclick = () => ensurePort().postMessage({ type: "speak", text: lastText, lang: $("lang").value });
$("stopSpeak").onclick = () => port?.postMessage({ type: "stopSpeaking" });
$("wAdd").onclick = addSchedule;
$("wKind").onchange = () => $("wCondition").classList.toggle("hidden", $("wKind").value === "report");
$("query").onkeydown = (e) => { if (e.key === "Enter" && (e.ctrlKey || e.metaKey)) start(); };
for (const id of [...options, "model", "lang"]) $(id).onchange = saveOptions;
chrome.storage.onChanged.addListener((changes) => { if (changes.schedules && task === "watch") renderSchedules(); });

chrome.storage.local.get("options").then(({ options: saved = {} }) => {
  for (const o of options) if (o in saved) $(o).checked = saved[o];
  $("lang").value = saved.lang || (navigator.language.startsWith("de") ? "de" : navigator.language.startsWith("ar") ? "ar" : "en");
});
ensurePort();
