/*
 * Turns script source text into a parse result holding directives, parameter definitions and a
 * tree of instruction blocks, recording each problem as a line and column error instead of
 * stopping. Parse first splits the whole text into tokens: quoted strings, two-character
 * operators, single punctuation marks and bare words. It then walks that list with one position
 * shared by reference across every helper. ParseBlocks dispatches on keywords and recurses through
 * ParseChain and ParseBody for braced bodies. All helpers append to the same result, so tokenizing
 * errors come first, followed by parse errors in the order they are found.
 */
using System.Collections.Generic;
using VulcanShared.Model;

namespace VulcanShared.Services
{
    /// <summary>
    /// Line and Column are 1-based and come from the token where the problem was found; when input
    /// ends early, column 1 of the last token's line is used instead.
    /// </summary>
    public sealed record AiScriptCodeError(int Line, int Column, string Message);

    /// <summary>
    /// The parser fills this in place; the nullable flags stay null when their directive is absent
    /// or its value could not be read.
    /// </summary>
    public sealed class AiScriptCodeParseResult
    {
        public string? Name { get; set; }
        public bool? WebSearchEnabled { get; set; }
        public bool? ReasoningEnabled { get; set; }
        /// <summary>
        /// Holds only the top-level blocks; blocks inside braces are stored in each chain block's
        /// Children.
        /// </summary>
        public List<InstructionBlock> Blocks { get; } = [];
        public List<AiScriptParameter> Parameters { get; } = [];
        public List<AiScriptCodeError> Errors { get; } = [];

        /// <summary>
        /// Valid only when no errors were recorded; a result with no blocks and no errors still
        /// counts as valid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
    }
}

namespace VulcanShared.Services
{
    /// <summary>
    /// Reads the script editor's text form, the one <see cref="AiScriptCodeSerializer"/> writes:
    /// name / websearch / reasoning directives, "param" lines, then "text" blocks and
    /// if / else if / else chains in braces. Problems are collected as errors, not thrown.
    /// </summary>
    public static class AiScriptCodeParser
    {
        /// <summary>
        /// IsString separates quoted text from bare words, so a quoted "if" or "}" never acts as a
        /// keyword or brace; for strings, Text holds the contents with escapes already resolved.
        /// </summary>
        private sealed record Token(string Text, bool IsString, int Line, int Column);

        /// <summary>
        /// Null input is treated as empty text, which yields a valid result with no blocks.
        /// </summary>
        public static AiScriptCodeParseResult Parse(string? code)
        {
            var result = new AiScriptCodeParseResult();
            var tokens = Tokenize(code ?? string.Empty, result);
            var pos = 0;
            result.Blocks.AddRange(ParseBlocks(tokens, ref pos, result, topLevel: true));
            return result;
        }

        /// <summary>
        /// Tracks line and column by hand: every non-newline character, tabs included, advances the
        /// column by one, and a newline resets it to 1.
        /// </summary>
        private static List<Token> Tokenize(string code, AiScriptCodeParseResult result)
        {
            var tokens = new List<Token>();
            int line = 1, col = 1, i = 0;
            while (i < code.Length)
            {
                var c = code[i];
                if (c == '\n') { line++; col = 1; i++; continue; }
                if (char.IsWhiteSpace(c)) { col++; i++; continue; }
                // "//" starts a comment that runs to the end of the line.
                if (c == '/' && i + 1 < code.Length && code[i + 1] == '/') { while (i < code.Length && code[i] != '\n') { i++; col++; } continue; }
                // The start is captured before anything is consumed, so a string token points at
                // its opening quote.
                int startLine = line, startCol = col;
                if (c == '"')
                {
                    var sb = new System.Text.StringBuilder();
                    i++; col++;
                    var closed = false;
                    while (i < code.Length)
                    {
                        var d = code[i];
                        // A backslash takes the next character literally, so \" gives a quote and
                        // \\ a backslash; there are no named escapes. A backslash that is the last
                        // character falls through and is kept as-is.
                        if (d == '\\' && i + 1 < code.Length) { sb.Append(code[i + 1]); i += 2; col += 2; continue; }
                        if (d == '"') { closed = true; i++; col++; break; }
                        if (d == '\n') { line++; col = 1; } else { col++; }
                        sb.Append(d); i++;
                    }
                    // The unterminated string is still emitted with everything up to the end of
                    // input, so parsing continues.
                    if (!closed) result.Errors.Add(new AiScriptCodeError(startLine, startCol, "Unterminated string"));
                    tokens.Add(new Token(sb.ToString(), true, startLine, startCol));
                    continue;
                }
                // Checked before punctuation and words so that "==", "!=", "&&" and "||" each
                // become a single token.
                if (i + 1 < code.Length && code.Substring(i, 2) is "==" or "!=" or "&&" or "||")
                {
                    tokens.Add(new Token(code.Substring(i, 2), false, startLine, startCol));
                    i += 2; col += 2;
                    continue;
                }
                if ("{}[],".IndexOf(c) >= 0)
                {
                    tokens.Add(new Token(c.ToString(), false, startLine, startCol));
                    i++; col++;
                    continue;
                }
                var start = i;
                // A bare word stops at whitespace, punctuation, a quote or any operator character,
                // so tone=="x" splits into the word tone, the token ==, and the string x.
                while (i < code.Length && !char.IsWhiteSpace(code[i]) && "{}[],\"=!&|".IndexOf(code[i]) < 0) { i++; col++; }
                // Reached only for a lone '=', '!', '&' or '|' that is not part of an operator
                // pair; that one character is skipped.
                if (i == start) { result.Errors.Add(new AiScriptCodeError(line, col, $"Unexpected character '{c}'")); i++; col++; continue; }
                tokens.Add(new Token(code.Substring(start, i - start), false, startLine, startCol));
            }
            return tokens;
        }

        /// <summary>
        /// Serves both the top level and brace bodies; inside a body it returns with pos on the
        /// closing brace, which ParseBody then consumes, while at top level a stray '}' is reported
        /// and skipped.
        /// </summary>
        private static List<InstructionBlock> ParseBlocks(List<Token> t, ref int pos, AiScriptCodeParseResult result, bool topLevel)
        {
            var blocks = new List<InstructionBlock>();
            while (pos < t.Count)
            {
                var tok = t[pos];
                if (!tok.IsString && tok.Text == "}")
                {
                    if (topLevel) { result.Errors.Add(Error(tok, "Unexpected '}'")); pos++; continue; }
                    return blocks;
                }
                // Mapping strings to "" sends every quoted token to the default case, where it is
                // reported as unexpected.
                switch (tok.IsString ? "" : tok.Text)
                {
                    case "text":
                        pos++;
                        // A missing string still produces a text block, with empty text.
                        blocks.Add(new InstructionBlock { Type = InstructionBlockType.Text, Text = ExpectString(t, ref pos, result, tok) ?? "" });
                        break;
                    case "if":
                        pos++;
                        ParseChain(t, ref pos, result, blocks);
                        break;
                    // The when guard covers all four words, so inside braces they fall to default
                    // and are rejected.
                    case "name" or "websearch" or "reasoning" or "param" when topLevel:
                        pos++;
                        ParseDirective(tok, t, ref pos, result);
                        break;
                    case "else":
                        result.Errors.Add(Error(tok, "'else' without 'if'"));
                        pos++;
                        break;
                    default:
                        result.Errors.Add(Error(tok, $"Unexpected '{tok.Text}'"));
                        pos++;
                        break;
                }
            }
            // Running out of tokens inside a body means its opening brace was never closed.
            if (!topLevel) result.Errors.Add(new AiScriptCodeError(t.Count > 0 ? t[^1].Line : 1, 1, "Missing '}'"));
            return blocks;
        }

        /// <summary>Called after "if": the if block, any "else if" blocks and one optional "else".</summary>
        private static void ParseChain(List<Token> t, ref int pos, AiScriptCodeParseResult result, List<InstructionBlock> blocks)
        {
            // Each pass builds one block, and the type moves from If through any number of ElseIf
            // to a final Else.
            var type = InstructionBlockType.If;
            while (true)
            {
                var block = new InstructionBlock { Type = type };
                if (type != InstructionBlockType.Else) block.Condition = ParseCondition(t, ref pos, result);
                block.Children = ParseBody(t, ref pos, result);
                blocks.Add(block);
                // The chain ends after an else, at end of input, or when the next token is not a
                // bare else. The blocks of a chain are added as siblings in the same list, so
                // their order is what links them.
                if (type == InstructionBlockType.Else || pos >= t.Count || t[pos].IsString || t[pos].Text != "else") return;
                pos++;
                // "else if" continues with a condition; a bare "else" takes none.
                if (pos < t.Count && !t[pos].IsString && t[pos].Text == "if") { pos++; type = InstructionBlockType.ElseIf; }
                else type = InstructionBlockType.Else;
            }
        }

        private static List<InstructionBlock> ParseBody(List<Token> t, ref int pos, AiScriptCodeParseResult result)
        {
            // When the brace is missing nothing is consumed and the block gets no children.
            if (pos >= t.Count || t[pos].IsString || t[pos].Text != "{")
            {
                result.Errors.Add(pos < t.Count ? Error(t[pos], "Expected '{'") : new AiScriptCodeError(t.Count > 0 ? t[^1].Line : 1, 1, "Expected '{'"));
                return [];
            }
            pos++;
            var children = ParseBlocks(t, ref pos, result, topLevel: false);
            // At end of input there is no brace left to consume; ParseBlocks has already reported
            // it missing.
            if (pos < t.Count) pos++; // the closing brace
            return children;
        }

        private static BlockCondition ParseCondition(List<Token> t, ref int pos, AiScriptCodeParseResult result)
        {
            // Conditions stay flat: a == "x" && b != "y" becomes one And node holding two
            // comparisons, while a single comparison is returned on its own.
            var parts = new List<BlockCondition> { ParseComparison(t, ref pos, result) };
            string? joiner = null;
            while (pos < t.Count && !t[pos].IsString && t[pos].Text is "&&" or "||")
            {
                // The first joiner wins. For a=="1" && b=="2" || c=="3", all three comparisons go
                // under And and one error is recorded.
                if (joiner != null && joiner != t[pos].Text) result.Errors.Add(Error(t[pos], "Cannot mix '&&' and '||' in one condition"));
                joiner ??= t[pos].Text;
                pos++;
                parts.Add(ParseComparison(t, ref pos, result));
            }
            if (joiner == null) return parts[0];
            return new BlockCondition { Operator = joiner == "&&" ? ConditionOperator.And : ConditionOperator.Or, Conditions = parts };
        }

        private static BlockCondition ParseComparison(List<Token> t, ref int pos, AiScriptCodeParseResult result)
        {
            var condition = new BlockCondition { Operator = ConditionOperator.Equals };
            // A string, '{' or an operator is never taken as the name, so "if {" reports an error
            // and leaves the brace for ParseBody.
            if (pos >= t.Count || t[pos].IsString || t[pos].Text is "{" or "==" or "!=")
            {
                result.Errors.Add(pos < t.Count ? Error(t[pos], "Expected a parameter name") : new AiScriptCodeError(t.Count > 0 ? t[^1].Line : 1, 1, "Expected a parameter name"));
                return condition;
            }
            // Any other bare word, keywords included, is accepted as the parameter id.
            var nameToken = t[pos++];
            condition.ParameterId = nameToken.Text;
            if (pos < t.Count && !t[pos].IsString && t[pos].Text is "==" or "!=")
            {
                condition.Operator = t[pos].Text == "!=" ? ConditionOperator.NotEquals : ConditionOperator.Equals;
                pos++;
                condition.Value = ExpectString(t, ref pos, result, nameToken);
            }
            else
            {
                // Without an operator the condition keeps Equals and a null Value.
                result.Errors.Add(Error(nameToken, "Expected '==' or '!='"));
            }
            return condition;
        }

        /// <summary>
        /// ParseBlocks has already consumed the keyword. A repeated name, websearch or reasoning
        /// directive overwrites the earlier value.
        /// </summary>
        private static void ParseDirective(Token keyword, List<Token> t, ref int pos, AiScriptCodeParseResult result)
        {
            switch (keyword.Text)
            {
                case "name":
                    result.Name = ExpectString(t, ref pos, result, keyword);
                    return;
                case "websearch":
                    result.WebSearchEnabled = ExpectBool(t, ref pos, result, keyword);
                    return;
                case "reasoning":
                    result.ReasoningEnabled = ExpectBool(t, ref pos, result, keyword);
                    return;
            }

            // param choice|text <id> [label ".."] [options [..]] [required true|false] [default ".."] [placeholder ".."]
            var parameter = new AiScriptParameter { Required = true };
            // The kind token is consumed whatever it is, even a string; at end of input the error
            // is placed on the keyword.
            var kind = pos < t.Count ? t[pos++] : keyword;
            if (kind.Text == "choice") parameter.Type = ScriptParameterType.Choice;
            else if (kind.Text == "text") parameter.Type = ScriptParameterType.Text;
            else result.Errors.Add(Error(kind, "Expected 'choice' or 'text'"));
            // The id and option words must sit on the same line as "param", and the first token on
            // a later line ends the directive. String values read by ExpectString are not checked
            // against that line.
            if (pos < t.Count && !t[pos].IsString && t[pos].Line == keyword.Line) parameter.Id = t[pos++].Text;
            else result.Errors.Add(Error(keyword, "Expected a parameter name"));
            while (pos < t.Count && !t[pos].IsString && t[pos].Line == keyword.Line)
            {
                var option = t[pos++];
                switch (option.Text)
                {
                    case "label": parameter.Label = ExpectString(t, ref pos, result, option); break;
                    case "default": parameter.DefaultValue = ExpectString(t, ref pos, result, option); break;
                    case "placeholder": parameter.Placeholder = ExpectString(t, ref pos, result, option); break;
                    // An unreadable value leaves Required at its default of true.
                    case "required": parameter.Required = ExpectBool(t, ref pos, result, option) ?? true; break;
                    case "options":
                        if (pos < t.Count && t[pos].Text == "[" && !t[pos].IsString)
                        {
                            pos++;
                            // Inside the brackets only quoted strings become options and commas
                            // are simply skipped, so ["a" "b"] works too; the same-line rule does
                            // not apply here.
                            while (pos < t.Count && !(t[pos].Text == "]" && !t[pos].IsString))
                            {
                                if (t[pos].IsString) parameter.Options.Add(t[pos].Text);
                                else if (t[pos].Text != ",") result.Errors.Add(Error(t[pos], $"Unexpected '{t[pos].Text}'"));
                                pos++;
                            }
                            // If tokens run out before ']', the error is placed on the options
                            // keyword.
                            if (pos < t.Count) pos++; else result.Errors.Add(Error(option, "Missing ']'"));
                        }
                        else result.Errors.Add(Error(option, "Expected '['"));
                        break;
                    default: result.Errors.Add(Error(option, $"Unknown parameter option '{option.Text}'")); break;
                }
            }
            // The parameter is added even when errors occurred, so its Id or Type may be unset.
            result.Parameters.Add(parameter);
        }

        private static string? ExpectString(List<Token> t, ref int pos, AiScriptCodeParseResult result, Token after)
        {
            // Consumes a token only on success. On failure nothing is consumed, so the caller
            // reparses the offending token; for example, "text if" reports an error, then parses
            // the if.
            if (pos < t.Count && t[pos].IsString) return t[pos++].Text;
            result.Errors.Add(Error(pos < t.Count ? t[pos] : after, "Expected a quoted string"));
            return null;
        }

        private static bool? ExpectBool(List<Token> t, ref int pos, AiScriptCodeParseResult result, Token after)
        {
            // Only lowercase true and false are accepted.
            if (pos < t.Count && !t[pos].IsString && t[pos].Text is "true" or "false") return t[pos++].Text == "true";
            result.Errors.Add(Error(pos < t.Count ? t[pos] : after, "Expected true or false"));
            return null;
        }

        private static AiScriptCodeError Error(Token token, string message) => new(token.Line, token.Column, message);
    }
}
