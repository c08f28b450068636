/*
 * Builds the list of tools offered to a model on each loop step as ToolSpec entries with JSON
 * Schema parameters, and turns a ToolCall the model made back into the line language used for the
 * transcript. For starts with five tools that are always present, then adds the ask, browser and
 * remember tools according to three flags of AgentContext. Tool assembles each parameters schema
 * from (name, schema, required) tuples built with the small Str, Bool, Strings and Enum helpers.
 * ToLines reads the call's arguments by those same names and writes one keyword-prefixed line for
 * each item.
 */
using System.Text;
using System.Text.Json.Nodes;
using Ralrorex.Flow.Core.Ai;

namespace Ralrorex.X.Core;

public static class AgentToolSpecs
{
    /// <summary>
    /// The tools the loop offers this time. Asking, browsing and remembering
    /// are only offered when the context allows them.
    /// </summary>
    public static IReadOnlyList<ToolSpec> For(AgentContext context)
    {
        // The five base tools always come first, and the conditional groups are appended after
        // them in the order ask, browse, remember. With every flag set there are 5 + 1 + 8 + 1 =
        // 15 tools; with none there are 5.
        var tools = new List<ToolSpec>
        {
            Tool("search", "Search the web. Use the language of the country you search in.",
                ("queries", Strings("Up to 3 search queries"), true)),
            Tool("open", "Open pages and read them (links, or [n] numbers of findings).",
                ("targets", Strings("Links or finding numbers like [3], up to 4"), true)),
            Tool("answer", "Finish: you know enough to answer."),
            Tool("plan", "In your first step: a short plan for the whole task.",
                ("steps", Strings("3 to 6 short steps"), true)),
            Tool("done", "Mark plan steps as finished.",
                ("steps", new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "integer" },
                }, true)),
        };

        if (context.CanAsk)
            tools.Add(Tool("ask_person", "Ask the person and wait for the answer: a missing detail, a choice only they can make, or a site that needs them (sign in, robot check) — then continue.",
                ("question", Str("The question"), true)));

        if (context.CanBrowse)
            tools.AddRange(
            [
                Tool("goto", "Open a page in your browser tab and look at it.",
                    ("url", Str("The link"), true)),
                Tool("click", "Click an element of your tab.",
                    ("element", Str("The element, like e12"), true)),
                Tool("type", "Type into a field of your tab.",
                    ("element", Str("The field, like e5"), true),
                    ("text", Str("What to type"), true),
                    ("enter", Bool("Press Enter afterwards"), false)),
                Tool("select", "Choose an option of a list in your tab.",
                    ("element", Str("The list, like e7"), true),
                    ("option", Str("The option's text"), true)),
                Tool("scroll", "Scroll your tab to see more.",
                    ("direction", Enum("down", "up"), false)),
                Tool("back", "Go back one page in your tab."),
                Tool("use_tab", "Work in the tab the person has open (current) or in your own tab (own).",
                    ("which", Enum("current", "own"), true)),
                Tool("read_tab", "Read your tab's whole page into your findings."),
            ]);

        if (context.CanRemember)
            tools.Add(Tool("remember", "Keep a lasting fact the person told you (home airport, workplace, budget) for next time.",
                ("fact", Str("The fact"), true)));

        return tools;
    }

    /// <summary>A call of the loop rendered in its line language, for the transcript.</summary>
    public static string ToLines(ToolCall call)
    {
        // A JSON string has its newlines turned into spaces and is trimmed, so the value stays on
        // one transcript line. Any other node, such as a number or boolean, falls back to its
        // ToString form, and a null node gives an empty string.
        string S(string name) => call.Arguments[name] is JsonValue v && v.TryGetValue<string>(out var s)
            ? s.Replace('\n', ' ').Trim()
            : call.Arguments[name]?.ToString().Trim() ?? string.Empty;

        // A JSON array is cleaned element by element in the same way as S, and empty entries are
        // dropped. Any other value falls back to a one-item list, so "queries": "x" still yields a
        // single SEARCH line. Integer items such as done's [1, 3] come through via ToString.
        IEnumerable<string> List(string name) => call.Arguments[name] is JsonArray array
            ? array.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s)
                  ? s.Replace('\n', ' ').Trim()
                  : x?.ToString() ?? string.Empty).Where(x => x.Length > 0)
            : string.IsNullOrEmpty(S(name)) ? [] : [S(name)];

        var sb = new StringBuilder();
        // A tool name that matches no case appends nothing, so the result is an empty string.
        switch (call.Name)
        {
            case "search":
                foreach (var q in List("queries")) sb.Append("SEARCH: ").Append(q).Append('\n');
                break;
            case "open":
                foreach (var t in List("targets")) sb.Append("OPEN: ").Append(t).Append('\n');
                break;
            case "goto":
                sb.Append("GOTO: ").Append(S("url")).Append('\n');
                break;
            case "click":
                sb.Append("CLICK: ").Append(S("element")).Append('\n');
                break;
            case "type":
                // Only a JSON boolean true adds the enter marker; a null value or any other value
                // leaves it off.
                var enter = call.Arguments["enter"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
                // " | " separates the fields of a TYPE line, so a '|' inside the typed text
                // becomes '/'. For example, element e5, text "a|b" and enter give "TYPE: e5 | a/b
                // | enter".
                sb.Append("TYPE: ").Append(S("element")).Append(" | ")
                  .Append(S("text").Replace('|', '/')).Append(enter ? " | enter" : string.Empty).Append('\n');
                break;
            case "select":
                sb.Append("SELECT: ").Append(S("element")).Append(" | ").Append(S("option").Replace('|', '/')).Append('\n');
                break;
            case "scroll":
                // A missing or empty direction is written as "down".
                sb.Append("SCROLL: ").Append(S("direction") is { Length: > 0 } d ? d : "down").Append('\n');
                break;
            case "back":
                sb.Append("BACK\n");
                break;
            case "use_tab":
                sb.Append("TAB: ").Append(S("which")).Append('\n');
                break;
            case "read_tab":
                // read_tab shares the OPEN keyword with the open tool, using "tab" as its target.
                sb.Append("OPEN: tab\n");
                break;
            case "remember":
                sb.Append("REMEMBER: ").Append(S("fact")).Append('\n');
                break;
            case "answer":
                sb.Append("ANSWER\n");
                break;
            case "plan":
                // All plan steps go on one line joined by "; ", whereas done joins its step
                // numbers with ", ".
                sb.Append("PLAN: ").Append(string.Join("; ", List("steps"))).Append('\n');
                break;
            case "done":
                sb.Append("DONE: ").Append(string.Join(", ", List("steps"))).Append('\n');
                break;
            case "ask_person":
                sb.Append("ASK: ").Append(S("question")).Append('\n');
                break;
        }
        return sb.ToString();
    }

    private static ToolSpec Tool(string name, string description, params (string Name, JsonObject Schema, bool Required)[] parameters)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var (pName, schema, isRequired) in parameters)
        {
            properties[pName] = schema;
            if (isRequired) required.Add(pName);
        }
        // Tools without parameters (answer, back, read_tab) get an optional "note" string, so
        // every schema has at least one property.
        if (properties.Count == 0)
            properties["note"] = Str("Optional: a short reason");

        var parametersSchema = new JsonObject { ["type"] = "object", ["properties"] = properties };
        // The "required" key is written only when at least one parameter is required. scroll,
        // whose only parameter is optional, therefore has no "required" array.
        if (required.Count > 0) parametersSchema["required"] = required;

        return new ToolSpec(name, description, parametersSchema);
    }

    private static JsonObject Str(string description) => new() { ["type"] = "string", ["description"] = description };

    private static JsonObject Bool(string description) => new() { ["type"] = "boolean", ["description"] = description };

    private static JsonObject Strings(string description) => new()
    {
        ["type"] = "array",
        ["items"] = new JsonObject { ["type"] = "string" },
        ["description"] = description,
    };

    /// <summary>
    /// Unlike Str, the schema built here has no description, only the type and the allowed values.
    /// </summary>
    private static JsonObject Enum(params string[] values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return new JsonObject { ["type"] = "string", ["enum"] = array };
    }
}
