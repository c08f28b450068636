// Ralrorex X: what the side panel and the background share. The native host (Ralrorex.exe, which
// relays to the running app), the snapshot of a page, and the browser tools the app asks for while
// it works: search, read, open and act, each answered with its "...Results" message and the rid.

export const HOST = "com.ixdavik.ralrorex_x";

/** Connects to Ralrorex through the native host. */
export function connect(onMessage, onClose) {
  const port = chrome.runtime.connectNative(HOST);
  port.onMessage.addListener(onMessage);
  port.onDisconnect.addListener(() => onClose(chrome.runtime.lastError?.message || ""));
  return port;
}

/** The tab's page as XSession reads it (PageSnapshot.FromJson); a page scripts can't reach gives its address only. */
export async function snapshotTab(tab) {
  try {
    const [{ result }] = await chrome.scripting.executeScript({ target: { tabId: tab.id }, func: snapshotPage });
    return result;
  } catch {
    return { url: tab.url || "", title: tab.title || "", text: "", kind: "page", lang: "", meta: "", items: [] };
  }
}

/** Runs in the page: its text, kind, language, and the repeated blocks of a list or feed as entries. */
function snapshotPage() {
  const clean = (s) => (s || "").replace(/\s+/g, " ").trim();
  const meta = (n) => document.querySelector(`meta[property="og:${n}"],meta[name="${n}"]`)?.content || "";
  const host = location.hostname.replace(/^www\./, "");
  const kind = host === "youtube.com" && location.pathname === "/watch" ? "video"
    : /^(github\.com|gitlab\.com|codeberg\.org)$/.test(host) ? "code"
    : meta("type") === "article" || document.querySelector("article p") ? "article" : "page";

  // Entries: innermost list-like blocks, kept only where at least three share one shape.
  const sel = "article, li, tr, [role=listitem], [role=article], .result, .card";
  const groups = new Map();
  for (const el of document.querySelectorAll(sel)) {
    const text = clean(el.innerText);
    if (text.length < 20 || text.length > 1500 || !el.offsetParent || el.querySelector(sel)) continue;
    const shape = el.tagName + "." + el.className + "<" + (el.parentElement?.tagName || "");
    if (!groups.has(shape)) groups.set(shape, []);
    groups.get(shape).push(el);
  }
  const chosen = new Set([...groups.values()].filter((g) => g.length >= 3).flat());
  const items = [];
  let section = "";
  for (const el of document.querySelectorAll("h1, h2, h3, h4, " + sel)) {
    // A heading outside the entries names the section of the entries after it.
    if (/^H[1-4]$/.test(el.tagName)) { if (!chosen.has(el.closest(sel))) section = clean(el.innerText).slice(0, 120); continue; }
    if (!chosen.has(el) || items.length >= 400) continue;
    const id = "i" + (items.length + 1);
    el.dataset.rx = id;
    const heading = el.querySelector("h1, h2, h3, h4, h5, [role=heading], strong, a");
    const link = [...el.querySelectorAll("a[href]")].map((a) => a.href).find((h) => /^https?:/.test(h)) || null;
    items.push({ id, title: clean(heading?.innerText).slice(0, 200), text: clean(el.innerText).slice(0, 1500), link, section });
  }

  const text = (document.body?.innerText || "").replace(/[ \t]+/g, " ").replace(/\n\s*\n\s*\n+/g, "\n\n").slice(0, 300000);
  return {
    url: location.href, title: document.title, text, kind, items,
    lang: (document.documentElement.lang || "").slice(0, 2).toLowerCase(),
    meta: [meta("site_name"), meta("author"), meta("description")].filter(Boolean).map(clean).join(" · ").slice(0, 400),
  };
}

/** Runs in the page: brings an entry of the snapshot into view and marks it. */
export function showEntry(id) {
  const el = document.querySelector(`[data-rx="${id}"]`);
  if (!el) return;
  el.scrollIntoView({ behavior: "smooth", block: "center" });
  el.style.outline = "3px solid #e08a00";
  el.style.outlineOffset = "2px";
}

// ----------------------------------------------------------------------------- tabs

const sleep = (ms) => new Promise((r) => setTimeout(r, ms));

/** Waits until the tab has loaded, at most `ms`. */
async function loaded(tabId, ms = 20000) {
  const end = Date.now() + ms;
  await sleep(300);
  while (Date.now() < end) {
    const tab = await chrome.tabs.get(tabId).catch(() => null);
    if (!tab || tab.status === "complete") return tab;
    await sleep(250);
  }
  return chrome.tabs.get(tabId).catch(() => null);
}

/** Loads the address in a background tab, runs `func` in it, and closes the tab. */
async function inTab(url, func, args = []) {
  const tab = await chrome.tabs.create({ url, active: false });
  try {
    await loaded(tab.id);
    const [{ result }] = await chrome.scripting.executeScript({ target: { tabId: tab.id }, func, args });
    return result;
  } catch {
    return null;
  } finally {
    chrome.tabs.remove(tab.id).catch(() => {});
  }
}

/** Several addresses, four at a time. */
async function each(urls, work) {
  const out = {};
  for (let i = 0; i < urls.length; i += 4) {
    await Promise.all(urls.slice(i, i + 4).map(async (u) => { const r = await work(u); if (r != null) out[u] = r; }));
  }
  return out;
}

const isPdf = (url) => /\.pdf($|[?#])/i.test(new URL(url).pathname + new URL(url).search);

async function pdfBase64(url) {
  const bytes = new Uint8Array(await (await fetch(url)).arrayBuffer());
  if (bytes.length > 20_000_000) return null;
  let binary = "";
  for (let i = 0; i < bytes.length; i += 0x8000) binary += String.fromCharCode(...bytes.subarray(i, i + 0x8000));
  return btoa(binary);
}

// ----------------------------------------------------------------------------- the tools

/** Runs in a search results page (DuckDuckGo's plain HTML): title, address and snippet of each hit. */
function searchHits() {
  return [...document.querySelectorAll(".result")].map((r) => {
    const a = r.querySelector("a.result__a");
    if (!a) return null;
    let url = a.href;
    const target = new URL(url, location.href).searchParams.get("uddg");
    if (target) url = target;
    return { title: a.innerText.trim(), url, snippet: (r.querySelector(".result__snippet")?.innerText || "").trim() };
  }).filter(Boolean).slice(0, 10);
}

async function search(queries) {
  return each(queries, (q) => inTab("https://html.duckduckgo.com/html/?q=" + encodeURIComponent(q), searchHits).then((r) => r || []));
}

async function read(urls) {
  return each(urls, (u) => (isPdf(u) ? null : inTab(u, () => document.body?.innerText || "")));
}

async function open(urls) {
  return each(urls, async (u) => {
    if (isPdf(u)) {
      const pdf = await pdfBase64(u).catch(() => null);
      return pdf ? { pdf, title: decodeURIComponent(new URL(u).pathname.split("/").pop() || u) } : null;
    }
    const page = await inTab(u, snapshotPage);
    if (page) page.text = page.text.slice(0, 60000);
    return page;
  });
}

// ----------------------------------------------------------------------------- driving a tab

/** The tab the agent drives: its own window (the person can watch it), or the person's tab after "tab current". */
async function agentTab(ctx) {
  if (ctx.useCurrent && ctx.pageTabId) return chrome.tabs.get(ctx.pageTabId);
  if (ctx.ownTabId) {
    const tab = await chrome.tabs.get(ctx.ownTabId).catch(() => null);
    if (tab) return tab;
  }
  const w = await chrome.windows.create({ url: "about:blank", focused: false, width: 1200, height: 900 });
  ctx.ownTabId = w.tabs[0].id;
  return w.tabs[0];
}

/** Runs in the page: numbers the elements one can act on (data-rx-ref="eN") and lists them. */
function elementList() {
  const clean = (s) => (s || "").replace(/\s+/g, " ").trim();
  const lines = [];
  let n = 0;
  for (const el of document.querySelectorAll("a[href], button, input, select, textarea, [role=button], [role=link], [role=tab], [onclick]")) {
    if (n >= 150) break;
    const box = el.getBoundingClientRect();
    if (!box.width || !box.height || el.type === "hidden" || el.disabled) continue;
    const ref = "e" + ++n;
    el.dataset.rxRef = ref;
    const tag = el.tagName.toLowerCase();
    let label = clean(el.innerText || el.getAttribute("aria-label") || el.title || el.alt || "").slice(0, 80);
    if (tag === "input" || tag === "textarea") label = `${el.type || "text"} "${clean(el.placeholder || el.getAttribute("aria-label") || el.name)}"${el.value ? " = " + clean(el.value).slice(0, 60) : ""}`;
    if (tag === "select") label = `"${clean(el.name || el.getAttribute("aria-label"))}" options: ${[...el.options].slice(0, 10).map((o) => clean(o.text)).join(" / ")}`;
    lines.push(`[${ref}] ${tag === "a" ? "link" : tag} ${label}`);
  }
  const visible = clean(document.body?.innerText || "").slice(0, 3000);
  return { url: location.href, title: document.title, snapshot: `Elements:\n${lines.join("\n")}\n\nText:\n${visible}`, fullText: (document.body?.innerText || "").slice(0, 60000) };
}

/** Runs in the page: one click, typing, choice or scroll on a numbered element. */
function pageAction(a) {
  const el = a.ref ? document.querySelector(`[data-rx-ref="${a.ref}"]`) : null;
  if (a.ref && !el) return { ok: false, note: "no element " + a.ref + " on the page now" };
  if (a.kind === "scroll") { window.scrollBy(0, (a.value === "up" ? -0.8 : 0.8) * innerHeight); return { ok: true, note: "scrolled " + a.value }; }
  el.scrollIntoView({ block: "center" });
  if (a.kind === "click") { el.click(); return { ok: true, note: "clicked" }; }
  if (a.kind === "type") {
    el.focus();
    const setter = Object.getOwnPropertyDescriptor(Object.getPrototypeOf(el), "value")?.set;
    setter ? setter.call(el, a.value || "") : (el.value = a.value || "");
    el.dispatchEvent(new Event("input", { bubbles: true }));
    el.dispatchEvent(new Event("change", { bubbles: true }));
    if (a.enter) {
      for (const type of ["keydown", "keypress", "keyup"]) el.dispatchEvent(new KeyboardEvent(type, { key: "Enter", code: "Enter", keyCode: 13, bubbles: true }));
      el.form?.requestSubmit?.();
    }
    return { ok: true, note: "typed" + (a.enter ? " and pressed Enter" : "") };
  }
  if (a.kind === "select" && el.tagName === "SELECT") {
    const want = (a.value || "").toLowerCase();
    const option = [...el.options].find((o) => o.text.trim().toLowerCase() === want || o.value.toLowerCase() === want)
      || [...el.options].find((o) => o.text.toLowerCase().includes(want));
    if (!option) return { ok: false, note: "no option " + a.value };
    el.value = option.value;
    el.dispatchEvent(new Event("change", { bubbles: true }));
    return { ok: true, note: "chose " + option.text.trim() };
  }
  return { ok: false, note: a.kind + " does not work on this element" };
}

async function act(actions, ctx) {
  const results = [];
  for (const a of actions) {
    try {
      if (a.kind === "tab") { ctx.useCurrent = a.value === "current"; results.push({ ok: true, note: "working in " + (ctx.useCurrent ? "the person's tab" : "its own tab") }); continue; }
      const tab = await agentTab(ctx);
      if (a.kind === "goto") { await chrome.tabs.update(tab.id, { url: a.value }); await loaded(tab.id); results.push({ ok: true, note: "opened " + a.value }); continue; }
      if (a.kind === "back") { await chrome.tabs.goBack(tab.id); await loaded(tab.id); results.push({ ok: true, note: "went back" }); continue; }
      if (a.kind === "read" || a.kind === "look") { results.push({ ok: true, note: a.kind === "read" ? "read the page" : "looked" }); continue; }
      const [{ result }] = await chrome.scripting.executeScript({ target: { tabId: tab.id }, func: pageAction, args: [a] });
      results.push(result);
      // A click or Enter may load another page.
      await sleep(1200);
      await loaded(tab.id);
    } catch (e) {
      results.push({ ok: false, note: String(e.message || e) });
    }
  }
  const tab = await agentTab(ctx);
  let state = { url: tab.url || "", title: tab.title || "", snapshot: "", fullText: "" };
  try { [{ result: state }] = await chrome.scripting.executeScript({ target: { tabId: tab.id }, func: elementList }); } catch {}
  let screenshot = "";
  try { screenshot = (await chrome.tabs.captureVisibleTab(tab.windowId, { format: "jpeg", quality: 55 })).split(",")[1] || ""; } catch {}
  if (!actions.some((a) => a.kind === "read")) state.fullText = "";
  return { results, screenshot, ...state };
}

// ----------------------------------------------------------------------------- requests from the app

/**
 * Answers the app's requests that the browser can do on its own. `ctx` holds what the run may use:
 * the person's tab, the memory switch, and an `ask` function where a person can answer.
 * Returns false for a message that is not a request.
 */
export async function answer(port, msg, ctx) {
  const reply = (type, body) => { try { port.postMessage({ type, rid: msg.rid, id: msg.id, ...body }); } catch {} };
  switch (msg.type) {
    case "search": reply("searchResults", { results: await search(msg.queries || []) }); return true;
    case "read": reply("readResults", { texts: await read(msg.urls || []) }); return true;
    case "open": reply("openResults", { pages: await open(msg.urls || []) }); return true;
    case "act": reply("actResults", await act(msg.actions || [], ctx)); return true;
    case "ask": reply("askResults", { answer: ctx.ask ? await ctx.ask(msg.question || "") : "" }); return true;
    case "remember": {
      const ok = !!ctx.remember && (msg.text || "").trim().length > 0;
      if (ok) {
        const { memory = [] } = await chrome.storage.local.get("memory");
        await chrome.storage.local.set({ memory: [...memory.filter((m) => m !== msg.text), msg.text].slice(-30) });
      }
      reply("rememberResults", { ok });
      return true;
    }
  }
  return false;
}
