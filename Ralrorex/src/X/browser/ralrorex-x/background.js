// Ralrorex X background: opens the side panel from the toolbar button, and runs the watches and
// scheduled reports on their alarms. Each run is a "run" of task "watch" or "report" that XSession
// answers with a result carrying notify and summary; Ralrorex shows the notice itself.
import { connect, answer } from "./tools.js";

chrome.sidePanel.setPanelBehavior({ openPanelOnActionClick: true }).catch(() => {});

/** One alarm per schedule, kept in step with the stored list. */
async function syncAlarms() {
  const { schedules = [] } = await chrome.storage.local.get("schedules");
  const alarms = await chrome.alarms.getAll();
  for (const a of alarms) if (!schedules.some((s) => s.id === a.name)) await chrome.alarms.clear(a.name);
  for (const s of schedules) {
    const a = alarms.find((x) => x.name === s.id);
    if (!a || a.periodInMinutes !== s.hours * 60) chrome.alarms.create(s.id, { delayInMinutes: 1, periodInMinutes: s.hours * 60 });
  }
}

/** Runs one schedule through Ralrorex and stores what came back; its summary is the next check's "previous". */
async function runSchedule(id) {
  const { schedules = [], options = {}, memory = [] } = await chrome.storage.local.get(["schedules", "options", "memory"]);
  const s = schedules.find((x) => x.id === id);
  if (!s) return;

  const outcome = await new Promise((resolve) => {
    const runId = crypto.randomUUID();
    const timer = setTimeout(() => { port.disconnect(); resolve({ error: "No answer within 20 minutes." }); }, 20 * 60 * 1000);
    const done = (value) => { clearTimeout(timer); try { port.disconnect(); } catch {} resolve(value); };
    const port = connect(async (msg) => {
      if (msg.type === "unavailable") return done({ error: "Ralrorex is not running." });
      if (msg.id !== runId) return;
      if (await answer(port, msg, { ask: null, remember: false })) return;
      if (msg.type === "error") done({ error: msg.message });
      if (msg.type === "result") done({ summary: msg.summary || "", text: msg.text || "", notify: !!msg.notify });
    }, (error) => done({ error: error || "Disconnected from Ralrorex." }));
    port.postMessage({
      type: "run", id: runId, task: s.kind, query: s.query, condition: s.condition || "", previous: s.previous || "",
      title: s.title || "", lang: options.lang || "en", model: options.model || "", memory: options.remember ? memory : [],
    });
  });

  const { schedules: now = [] } = await chrome.storage.local.get("schedules");
  const kept = now.find((x) => x.id === id);
  if (!kept) return;
  Object.assign(kept, { last: Date.now(), error: outcome.error || "", summary: outcome.summary || "" });
  if (!outcome.error) kept.previous = outcome.summary || outcome.text.slice(0, 1000);
  await chrome.storage.local.set({ schedules: now });
}

chrome.alarms.onAlarm.addListener((alarm) => runSchedule(alarm.name));
chrome.runtime.onMessage.addListener((msg) => { if (msg?.type === "runSchedule") runSchedule(msg.id); });
chrome.storage.onChanged.addListener((changes) => { if (changes.schedules) syncAlarms(); });
chrome.runtime.onInstalled.addListener(syncAlarms);
chrome.runtime.onStartup.addListener(syncAlarms);
