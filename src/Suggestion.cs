namespace RecipeBrowser;

/// <summary>A way to finish the word the cursor is in.</summary>
internal readonly record struct Suggestion(string Completion, string Description, int Count);
