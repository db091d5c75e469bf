namespace MudClient.Model;

/// <summary>
/// A spell reference in a reply line: a <b>blank-free</b> token of
/// <b>three or more letters</b> that is not the first word of its line, is not
/// the target of a <c>% &amp; # @</c> sigil, and is not all-uppercase.
/// </summary>
public readonly record struct SpellToken(int Start, int Length, string Text);

public static class SpellTokenizer
{
    /// <summary>
    /// Token ranges in reading order across the whole message.
    /// Lines whose first non-blank character is <c>#</c> yield no tokens.
    /// </summary>
    public static IReadOnlyList<SpellToken> Tokenize(string text)
    {
        var tokens = new List<SpellToken>();
        if (string.IsNullOrEmpty(text))
        {
            return tokens;
        }

        int lineStart = 0;
        // A trailing newline leaves an empty last line, which yields nothing and then ends the
        // loop on the missing newline.
        while (lineStart <= text.Length)
        {
            int newline = text.IndexOf('\n', lineStart);
            int lineEnd = newline < 0 ? text.Length : newline;
            TokenizeLine(text, lineStart, lineEnd, tokens);
            if (newline < 0)
            {
                break;
            }

            lineStart = newline + 1;
        }

        return tokens;
    }

    private static void TokenizeLine(
        string text,
        int lineStart,
        int lineEnd,
        List<SpellToken> tokens)
    {
        int index = lineStart;
        for (; index < lineEnd && char.IsWhiteSpace(text[index]); index++)
        {
        }

        // Blank lines and lines starting with '#' after leading whitespace yield no tokens.
        if (index >= lineEnd || text[index] == '#')
        {
            return;
        }

        bool plainFragmentEmitted = false;
        int cursor = index;
        while (cursor < lineEnd)
        {
            if (!char.IsAsciiLetter(text[cursor]))
            {
                cursor++;
                continue;
            }

            int start = cursor;
            int letters = 0;
            bool allUpper = true;
            while (cursor < lineEnd)
            {
                char letter = text[cursor];
                if (char.IsAsciiLetter(letter))
                {
                    letters++;
                    if (!char.IsAsciiLetterUpper(letter))
                    {
                        allUpper = false;
                    }

                    cursor++;
                    continue;
                }

                // An apostrophe is kept only when a letter follows, so "don't" is one run of 4
                // letters and length 5, while a trailing apostrophe ends the word.
                bool contraction = letter == '\'' &&
                    cursor + 1 < lineEnd &&
                    char.IsAsciiLetter(text[cursor + 1]);
                if (!contraction)
                {
                    break;
                }

                // An apostrophe between letters stays part of the word.
                cursor++;
            }

            int length = cursor - start;
            // The first letter run of the line is skipped, whatever its length or case, so a
            // one-letter "a" already counts as the first word.
            bool first = !plainFragmentEmitted;
            plainFragmentEmitted = true;
            if (first)
            {
                continue;
            }

            // '\0' at the line edges is neither a sigil nor a letter, so a run at the start or end
            // of a line is not rejected.
            char before = start > lineStart ? text[start - 1] : '\0';
            char after = cursor < lineEnd ? text[cursor] : '\0';
            // A run touching a digit or a non-ASCII letter, as in "abc123", is part of a larger
            // word and is dropped.
            if (IsSigil(before) || char.IsLetterOrDigit(before) ||
                char.IsLetterOrDigit(after))
            {
                continue;
            }

            if (letters > 2 && !allUpper)
            {
                // Start is an offset into the whole message, not into the line.
                tokens.Add(new SpellToken(start, length, text.Substring(start, length)));
            }
        }
    }

    private static bool IsSigil(char c) => c is '#' or '%' or '&' or '@';
}
