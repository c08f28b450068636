namespace Ralrorex.X.Core;

/// <summary>Ответ по находке: элемент, вердикт, причина, флаг <c>Checked</c> и источник.</summary>
public sealed record XMatch(PageItem Item, Verdict Verdict, string Reason = "", bool Checked = false, Source? Source = null);

/// <summary>Итог диалога: текст ответа и источники.</summary>
public sealed record XAnswer(string Text, IReadOnlyList<Source> Sources);
