/*
 * Decides whether a chat message asks to open a result as a view. It strips quoted text,
 * lowercases and transliterates the message, splits it into sentences and classifies each sentence
 * with a fixed chain of regular expressions. Evaluate folds the sentence verdicts into Recognized,
 * Unclear or Denied. The pattern constants are concatenated into larger patterns such as
 * GrantedSentence, so a word added to a shared list changes several regexes at once. Every regex
 * shares one option set and the timeout, and a timeout anywhere during evaluation yields Denied.
 */
using System;
using System.Text.RegularExpressions;


namespace PririDex.Server.WebApi.Services.AiChat
{
    /// <summary>
    /// Deterministic checks for server-owned AI Chat view requests.
    /// </summary>
    public static class AiChatViewIntentPolicy
    {
        /// <summary>
        /// Per-match limit given to every Regex here; Evaluate turns the resulting
        /// RegexMatchTimeoutException into Denied.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(200);

        public const string ClarificationText =
            "Soll ich das Ergebnis als Sicht öffnen? Dann schreiben Sie bitte: "
            + "\"Öffne das als Sicht\".";

        /// <summary>
        /// Measured on the raw message, before quotes are stripped or text is normalized.
        /// </summary>
        private const int MaxMessageLength = 1000;
        /// <summary>
        /// CultureInvariant keeps case folding independent of the server culture; input is already
        /// lowercased by Normalize.
        /// </summary>
        private const RegexOptions Options =
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // Lead words of a polite/wish request ("kannst du …", "ich möchte …").
        private const string PoliteLeadGerman =
            @"kannst du|koenntest du|wuerdest du|koennen sie|koennten sie|wuerden sie";
        private const string PoliteLeadEnglish = @"can you|could you|would you|will you";
        /// <summary>
        /// Grouped forms used by RequestLead; the raw German and English lists are spliced
        /// separately into GrantedSentence because the grammar that follows differs by language.
        /// </summary>
        private const string PoliteLead = @"(" + PoliteLeadGerman + "|" + PoliteLeadEnglish + ")";
        private const string WishLeadGerman =
            @"ich moechte|ich will|ich haette gerne?|ich brauche|ich benoetige";
        private const string WishLeadEnglish = @"i want|i would like|i'd like|i need";
        private const string WishLead = @"(" + WishLeadGerman + "|" + WishLeadEnglish + ")";

        // Hedge meaning "possibly, not certain now" (German and English).
        private const string HedgeWords = @"vielleicht|eventuell|ggf|moeglicherweise|maybe|perhaps|possibly";

        // Words that weaken or condition a sentence's intent: hedging, timing,
        // opposition, and deferring to confirmation. Deliberately excludes
        // conjunctions ("that", "which", "dass") so that object relative
        // clauses, which narrow rather than condition the requested action,
        // are not treated as conditions.
        private const string QualifierWords =
            @"vielleicht|eventuell|ggf|moeglicherweise|maybe|perhaps|possibly|wenn|falls|sofern|sobald|solange|bis|ob|nur (?:wenn|falls|nach|sobald|dann)|"
            + @"erst|erstmal|zuerst|zunaechst|vorerst|spaeter\w*|nachher|danach|dann|nachdem|bevor|vorher|aber|jedoch|allerdings|ausser|sonst|wart\w*|moment|pausier\w*|"
            + @"bestaetig\w*|zustimm\w*|genehmig\w*|freigab\w*|einverstanden|erlaub\w*|"
            + @"if|unless|once|until|when|whenever|whether|while|only (?:if|when|after|once|until)|first|firstly|then|later|afterwards?|after|before|beforehand|but|however|though|although|except|otherwise|wait\w*|hold|pause|"
            + @"confirm\w*|approv\w*|permission|allow\w*|agree\w*|consent|"
            + @"might|would|could|wuerde|wuerden|koennte|koennten|hypothetically";

        /// <summary>
        /// ASCII spellings only work because Normalize has already turned umlauts into ae/oe/ue.
        /// </summary>
        private const string OpenVerb = @"(oeffne|oeffnen|open)";
        /// <summary>
        /// The preposition may be followed by any run of articles and adjectives before the view
        /// noun, e.g. "als eine neue sicht" or "into a separate tab".
        /// </summary>
        private const string Container =
            @"(als|in|as|into)\s+"
            + @"((eine|einer|einem|einen|ein|der|die|das|dem|a|an|the|new|neue|neuen|neuer|neues|separate|extra|eigene|eigenen|eigener|eigenes|own|separaten|separater|separates|separat|weitere|weiteren|weiterer|weiteres|zusaetzliche|zusaetzlichen|zusaetzlicher|zusaetzliches|another|additional)\s+)*" +
            @"(sicht|sichten|ansicht|ansichten|view|views|tab|tabs|reiter)";
        /// <summary>
        /// Counts "open … in calmelor/seltavan" as naming a view even without a view noun; the open
        /// verb may be anywhere before the target.
        /// </summary>
        private const string OpenInSeltavanPattern =
            @"\b(oeffne|oeffnen|open)\b.*\bin (?:calmelor|seltavan)\b";

        // Predicates that mark a clause as descriptive, not a command.
        private const string PredicateWords =
            @"ist|sind|bedeutet|bedeuten|heisst|heissen|macht|machen|tut|tun|gilt|dient|hat|haben|"
            + @"wird|werden|lernen|lerne|lernt|erlernen|verstehen|verstehe|versteht|kann|kannst|"
            + @"koennen|muss|muessen|soll|sollen|darf|duerfen|"
            + @"is|are|am|be|been|being|means|mean|meaning|does|do|did|has|have|had|"
            + @"learn|learns|learning|understand|understands|understanding|can|must|should|"
            + @"shows|displays|opens|helps|makes";

        // English "is"/"are" directly after "that"/"which", which may still
        // be part of a phrase.
        private const string RelativeCopula = @"(?<=\b(?:that|which)\s)(?:is|are)(?=\s|$)";

        // A word of the sentence: any Unicode letter or digit, but never one
        // of the predicate or qualifier words above. The relative copula is
        // allowed explicitly.
        private const string Word =
            @"(?:" + RelativeCopula + @"|(?!(?:" + PredicateWords + @"|" + QualifierWords + @")(?:\s|$))[\p{L}\p{N}][\p{L}\p{N}_#'/:\-]*)";

        // One word followed by up to twelve more.
        private const string ObjectPhrase =
            Word + @"(?:\s+" + Word + @"){0,12}";

        // Optional subject words before the "as/in … view" place.
        private const string Phrase =
            @"(?:\s+" + Word + @"(?:\s+" + Word + @"){0,12})?";

        /// <summary>
        /// Like Container but also accepts "in calmelor" or "in seltavan" as the target; only the
        /// open verb may use that target.
        /// </summary>
        private const string OpenPlace =
            @"(?:(als|in|as|into)\s+"
            + @"((eine|einer|einem|einen|ein|der|die|das|dem|a|an|the|new|neue|neuen|neuer|neues|separate|extra|eigene|eigenen|eigener|eigenes|own|separaten|separater|separates|separat|weitere|weiteren|weiterer|weiteres|zusaetzliche|zusaetzlichen|zusaetzlicher|zusaetzliches|another|additional)\s+)*"
            + @"(sicht|sichten|ansicht|ansichten|view|views|tab|tabs|reiter)|in\s+(?:calmelor|seltavan))";
        private const string GermanInfinitive = @"(?:oeffnen|anzeigen|zeigen|darstellen)";
        /// <summary>
        /// German commands put the verb last, e.g. "als sicht bitte anzeigen" or "in seltavan
        /// oeffnen".
        /// </summary>
        private const string GermanTail =
            @"(?:" + Container + @"(?:\s+bitte)?\s+" + GermanInfinitive + @"|in\s+(?:calmelor|seltavan)\s+oeffnen)";
        /// <summary>
        /// After an English polite or wish lead, "open" may go to any OpenPlace, while "show" and
        /// "display" need a view container.
        /// </summary>
        private const string EnglishCommand =
            @"(?:"
            + @"open" + Phrase + @"\s+" + OpenPlace
            + @"|(?:show|display)" + Phrase + @"\s+(als|in|as|into)\s+"
            + @"((eine|einer|einem|einen|ein|der|die|das|dem|a|an|the|new|neue|neuen|neuer|neues|separate|extra|eigene|eigenen|eigener|eigenes|own|separaten|separater|separates|separat|weitere|weiteren|weiterer|weiteres|zusaetzliche|zusaetzlichen|zusaetzlicher|zusaetzliches|another|additional)\s+)*"
            + @"(sicht|sichten|ansicht|ansichten|view|views|tab|tabs|reiter)"
            + @")";
        /// <summary>
        /// Used for "i want X opened as a view" style sentences.
        /// </summary>
        private const string EnglishParticiple = @"(?:opened|shown|displayed)";
        /// <summary>
        /// Allows one trailing courtesy such as ", bitte" or " thanks" before the end anchor.
        /// </summary>
        private const string Thanks = @"(?:[\s,]+(?:bitte|danke|please|thanks|thank you|vielen dank))?";

        /// <summary>
        /// Classifies a message sentence by sentence after removing quoted
        /// content. The request is recognized only when at least one sentence
        /// clearly grants it and no sentence is ambiguous, blocking, or
        /// otherwise unclassified. Without a granting sentence, an ambiguous
        /// sentence makes the result unclear, anything else denies it. Empty
        /// input, too long input or a regex timeout are denied.
        /// </summary>
        public static AiChatViewIntent Evaluate(string? userMessage)
        {
            // IsNullOrWhiteSpace also covers null, so the later Length read is safe.
            if (string.IsNullOrWhiteSpace(userMessage) || userMessage.Length > MaxMessageLength)
            {
                return AiChatViewIntent.Denied;
            }

            try
            {
                // Quoted spans become a space rather than nothing, so the words on either side
                // cannot fuse; quoted words therefore neither grant nor block.
                string stripped = Quoted.Replace(userMessage, " ");
                // Runs after stripping, so the quote patterns see the original quote characters.
                stripped = Normalize(stripped);

                // Flags accumulate across all sentences, so the order of sentences does not affect
                // the result.
                bool grants = false;
                bool ambiguous = false;
                bool blocks = false;
                bool unclassified = false;

                // Normalize has already collapsed newlines into spaces, so sentences end only at
                // ".", "!", "?" or ";".
                foreach (Match match in Sentence.Matches(stripped))
                {
                    string sentence = match.Value.Trim();
                    switch (ClassifySentence(sentence))
                    {
                        case SentenceVerdict.Granting:
                            grants = true;
                            break;
                        case SentenceVerdict.Ambiguous:
                            ambiguous = true;
                            break;
                        case SentenceVerdict.Blocking:
                            blocks = true;
                            break;
                        default:
                            // A neutral sentence spoils a grant unless IsHarmlessCompanion accepts
                            // it; once set, the flag stays set.
                            unclassified |= !IsHarmlessCompanion(sentence);
                            break;
                    }
                }

                if (!grants)
                {
                    // Example: "kannst du das vielleicht als sicht oeffnen" passes the
                    // polite-question check but hits the hedge, so it is Ambiguous and the result
                    // is Unclear.
                    return ambiguous ? AiChatViewIntent.Unclear : AiChatViewIntent.Denied;
                }

                // Example: "Öffne das als Sicht. Danke!" gives Granting plus a neutral courtesy
                // that Politeness accepts, so Recognized; adding "Nicht in einem Tab." blocks and
                // turns it into Unclear.
                return ambiguous || blocks || unclassified
                    ? AiChatViewIntent.Unclear
                    : AiChatViewIntent.Recognized;
            }
            catch (RegexMatchTimeoutException)
            {
                return AiChatViewIntent.Denied;
            }
        }

        /// <summary>
        /// Whether a neutral sentence can accompany a request: blank fragments
        /// and pure courtesies ("Ok bitte.", "Danke!") are harmless, and so is
        /// a question that names no view, contains no qualifying word and
        /// does not start with a question lead.
        /// </summary>
        private static bool IsHarmlessCompanion(string sentence)
        {
            // The trimmed copy is used only for the emptiness test; Politeness and the later
            // checks see the untrimmed sentence.
            string trimmed = sentence.TrimEnd(new[] { '.', '!', '?', ',', ':', '-', ' ' });
            if (trimmed.Length == 0 || Politeness.IsMatch(sentence))
            {
                return true;
            }

            bool mentioned = ViewTerm.IsMatch(sentence) || OpenInSeltavan.IsMatch(sentence);
            // Example: "alles klar?" is harmless, while "kann man das filtern?" is not because it
            // starts with the question lead "kann".
            return sentence.EndsWith('?') && !mentioned && !HasQualifyingWord(sentence) && !QuestionStart.IsMatch(sentence);
        }

        private static bool HasQualifyingWord(string text)
        {
            return Qualifier.IsMatch(text);
        }

        private static string Normalize(string text)
        {
            // Umlauts are replaced after lowercasing, so only lowercase forms need handling; the
            // typographic apostrophe becomes ' so patterns like "i'd" and "don't" match.
            string result = text.ToLowerInvariant()
                .Replace("ä", "ae")
                .Replace("ö", "oe")
                .Replace("ü", "ue")
                .Replace("ß", "ss")
                .Replace('’', '\'');
            return Whitespace.Replace(result, " ").Trim();
        }

        /// <summary>
        /// Check order matters: blocking words win over everything, then view mention, definition,
        /// question, hedge, descriptive, instruction and qualifier checks, and only then the full
        /// grant grammar.
        /// </summary>
        private static SentenceVerdict ClassifySentence(string sentence)
        {
            // Reported speech, negation, retraction and meta tasks block the
            // sentence.
            foreach (Regex blocked in new[] { ReportedSpeech, Negation, Retraction, MetaTask })
            {
                if (blocked.IsMatch(sentence))
                {
                    return SentenceVerdict.Blocking;
                }
            }

            // A sentence that names no view cannot grant; it blocks only when it asks for an
            // explanation, or asks how to open or show something, e.g. "wie oeffne ich das".
            if (!ViewTerm.IsMatch(sentence) && !OpenInSeltavan.IsMatch(sentence))
            {
                return ExplainTask.IsMatch(sentence)
                    || (HowTo.IsMatch(sentence) && OpenOrShowWord.IsMatch(sentence))
                        ? SentenceVerdict.Blocking
                        : SentenceVerdict.Neutral;
            }

            // Example: "was ist eine sicht" names a view but is a definition question, so it
            // blocks.
            if (Definition.IsMatch(sentence))
            {
                return SentenceVerdict.Blocking;
            }

            // Removes at most one leading greeting and/or "bitte"/"please", so "hallo, bitte
            // oeffne das als sicht" becomes "oeffne das als sicht".
            string request = Lead.Replace(sentence, string.Empty, count: 1);
            // Questions survive only when phrased as a polite request; "kann ich das als sicht
            // oeffnen?" has no "kannst du"-style lead and is Ambiguous.
            if (sentence.EndsWith('?') || QuestionStart.IsMatch(sentence))
            {
                if (!PoliteStart.IsMatch(request))
                {
                    return SentenceVerdict.Ambiguous;
                }
            }

            if (Hedge.IsMatch(sentence))
            {
                return SentenceVerdict.Ambiguous;
            }

            // Dropping the polite or wish lead keeps words like "could" and "would" in "could you
            // …" or "i would like …" from triggering the Descriptive and qualifier lists.
            string inner = RequestLead.Replace(request, string.Empty, count: 1);
            // DescriptiveStart catches openings such as "open tabs are …", where the verb is
            // really an adjective.
            if (Descriptive.IsMatch(inner) || DescriptiveStart.IsMatch(request))
            {
                return SentenceVerdict.Neutral;
            }

            // Example: "zeig mir wie ich eine sicht oeffne" contains "wie" and a show verb, so it
            // is Ambiguous.
            if (Instruction.IsMatch(inner))
            {
                // With an open/show verb the sentence is ambiguous; without
                // one it blocks.
                return OpenOrShowWord.IsMatch(inner)
                    ? SentenceVerdict.Ambiguous
                    : SentenceVerdict.Blocking;
            }

            // Example: "oeffne das dann als sicht" gets past the earlier checks, but "dann" makes
            // it Ambiguous.
            if (HasQualifyingWord(inner))
            {
                return SentenceVerdict.Ambiguous;
            }

            // The grant grammar must match the whole request; "oeffne sicht" lacks the "als/in"
            // container, so the open verb leaves it Ambiguous.
            return GrantedSentence.IsMatch(request.TrimEnd(new[] { '.', '!', '?', ' ' }))
                ? SentenceVerdict.Granting
                : (OpenOrShowWord.IsMatch(inner) ? SentenceVerdict.Ambiguous : SentenceVerdict.Neutral);
        }

        /// <summary>
        /// Removes double-quoted spans (straight, low-high and guillemet marks), single-quoted
        /// spans that open after a non-letter, and backtick code spans or fences; an unclosed quote
        /// runs to the end of the message.
        /// </summary>
        private static readonly Regex Quoted = new Regex(
            @"[""„“”«»][^""„“”«»]*([""„“”«»]|$)"
            + @"|(?<![\p{L}\p{N}])['‘‚].*?(['‘’](?![\p{L}\p{N}])|$)"
            + @"|```[\s\S]*?(```|$)|`[^`]*(`|$)",
            Options,
            RegexTimeout);

        /// <summary>
        /// Tasks about the wording itself block, e.g. "uebersetze oeffne als sicht ins englische".
        /// </summary>
        private static readonly Regex MetaTask = new Regex(
            @"\b(translate|translation|rephrase|paraphrase|quote|write|spell|correct|uebersetze|uebersetzen|uebersetzung|schreibe|schreib|schreiben|formuliere|formulieren|zitiere|zitieren|korrigiere|korrigieren)\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Each match is a run of non-terminators plus at most one terminator, so a final fragment
        /// without punctuation still counts, and repeated marks like "?!" add no empty sentence.
        /// </summary>
        private static readonly Regex Sentence = new Regex(@"[^.!?;\n]+[.!?]?", Options, RegexTimeout);
        private static readonly Regex Whitespace = new Regex(@"\s+", Options, RegexTimeout);

        private static readonly Regex ReportedSpeech = new Regex(
            @"\b(said|says|wrote|writes|replied|answered|sagte|sagt|gesagt|schrieb|geschrieben|antwortete|assistant|assistent|laut)\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Any negation anywhere in the sentence blocks it, e.g. "oeffne das nicht als sicht".
        /// </summary>
        private static readonly Regex Negation = new Regex(
            @"\b(nicht|kein|keine|keinen|keinem|keiner|ohne|nie|niemals|not|no|never|without|dont|don't|cannot|can't)\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// "lieber" and apologies count as retractions and block the sentence too.
        /// </summary>
        private static readonly Regex Retraction = new Regex(
            @"\b(nein|stopp|stop|abbrechen|abbruch|abbrechung|vergiss\w*|vergessen|forget|never ?mind|cancel\w*|undo|ignore|ignoriere\w*|"
            + @"sorry|entschuldigung|entschuldige|oops|ups|versehen|irrtum|mistake|lieber)\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Only consulted for sentences that name no view.
        /// </summary>
        private static readonly Regex ExplainTask = new Regex(
            @"\b(explain|erklaer(?:e|en|st|t)?|erlaeuter(?:e|n|st|t)?|describe|beschreib(?:e|en)?|"
            + @"tell|teach|lehr(?:e|en)?)\b",
            Options,
            RegexTimeout);

        private static readonly Regex ViewTerm = new Regex(
            @"\b(sicht|sichten|ansicht|ansichten|view|views|tab|tabs|reiter)\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Anchored at the sentence start, so "what is" elsewhere in the sentence does not trigger
        /// it.
        /// </summary>
        private static readonly Regex Definition = new Regex(
            @"^\s*(was (ist|sind|bedeutet)|what (is|are|does)|wie funktioniert|how does)\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Marks a sentence as a question even without a question mark.
        /// </summary>
        private static readonly Regex QuestionStart = new Regex(
            @"^\s*(kann|kannst|koennte|koennten|koenntest|koennen|soll|sollte|wuerde|wuerdest|geht|ist es moeglich|can|could|would|should|may|is it possible|do you|does)\b",
            Options,
            RegexTimeout);

        private static readonly Regex Hedge = new Regex(
            @"\b(" + HedgeWords + @")\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Word boundaries keep short entries like "ob" or "bis" from matching inside longer words
        /// such as "oben".
        /// </summary>
        private static readonly Regex Qualifier = new Regex(
            @"\b(" + QualifierWords + @")\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Matches only when the whole sentence is greetings, thanks or please with punctuation.
        /// </summary>
        private static readonly Regex Politeness = new Regex(
            @"^(?:(?:hallo|hi|hey|hello|moin|guten (?:tag|morgen|abend)|danke|vielen dank|thanks|thank you|bitte|please)\b[\s,.!:-]*)+$",
            Options,
            RegexTimeout);

        /// <summary>
        /// Conditional, habitual, past-tense and knowledge words mark the rest of the request as a
        /// description, which makes the sentence Neutral rather than a command.
        /// </summary>
        private static readonly Regex Descriptive = new Regex(
            @"\b(wenn|falls|if|when|whenever|once|sobald|while|waehrend|usually|normally|generally|always|often|sometimes|previously|formerly|yesterday|gestern|frueher|bisher|"
            + @"normalerweise|meist|meistens|oft|haeufig|manchmal|immer|konnte|konnten|could|would|might|wuerde|wuerden|haette|haetten|was|were|war|waren|wurde|wurden|ob|whether|wissen|know|warum|why)\b",
            Options,
            RegexTimeout);

        private static readonly Regex DescriptiveStart = new Regex(
            @"^(open|show|display)\s+\w+\s+(is|are)\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Every part is optional, so this always matches, possibly with an empty string.
        /// </summary>
        private static readonly Regex Lead = new Regex(
            @"^(?:(?:hallo|hi|hey|hello|moin|guten (?:tag|morgen|abend))\b[\s,.!:-]*)?(?:(?:bitte|please)\b[\s,]*)?",
            Options,
            RegexTimeout);

        private static readonly Regex OpenInSeltavan = new Regex(OpenInSeltavanPattern, Options, RegexTimeout);

        private static readonly Regex PoliteStart = new Regex(
            @"^(" + PoliteLeadGerman + "|" + PoliteLeadEnglish + @")\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Its single replacement in ClassifySentence yields inner, the request without its lead.
        /// </summary>
        private static readonly Regex RequestLead = new Regex(
            @"^(" + PoliteLead + "|" + WishLead + @")\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// "that" or "which" count as instruction markers only when not followed by "is" or "are",
        /// matching the copula that Word allows.
        /// </summary>
        private static readonly Regex Instruction = new Regex(
            @"\b(wie|wieso|weshalb|wozu|wofuer|wann|wo|wer|wen|wem|welche|welcher|welches|welchen|dass|damit|weil|obwohl"
            + @"|erklaer\w*|erlaeuter\w*|beschreib\w*|beschreibung|schilder\w*|anleitung|erklaerung|hilfe|hilf\w*|sag\w*|lehr\w*"
            + @"|how|what|who|whom|whose|where|explain\w*|explanation|describe\w*|description|tell|teach\w*|instruction\w*|tutorial|guide|steps?|schritt\w*|walk|help)\b"
            + @"|\b(that|which)\b(?!\s+(are|is)\b)",
            Options,
            RegexTimeout);

        /// <summary>
        /// Quantity questions such as "wie viele" or "how long" are excluded from counting as
        /// how-to questions.
        /// </summary>
        private static readonly Regex HowTo = new Regex(
            @"\b(?:wie|how)\b(?!\s+(?:viele?|many|much|oft|often|lange|long|gross|big)\b)",
            Options,
            RegexTimeout);

        /// <summary>
        /// Prefix matching covers inflections such as "opened", "zeige" and the "stelle … dar"
        /// form.
        /// </summary>
        private static readonly Regex OpenOrShowWord = new Regex(
            @"\b(oeffn\w*|open\w*|zeig\w*|anzeig\w*|darstell\w*|stell\w*|show\w*|display\w*)\b",
            Options,
            RegexTimeout);

        /// <summary>
        /// Example: "i would like this opened as a new view" matches the wish-lead participle
        /// alternative, with "this" as the object phrase and "as a new view" as the container.
        /// </summary>
        private static readonly Regex GrantedSentence = new Regex(
            @"^(?:"
            + @"(?:" + OpenVerb + @")" + Phrase + @"\s+" + OpenPlace
            + @"|(?:zeig|zeige|zeigen|anzeigen|darstellen|show|display)" + Phrase + @"\s+" + Container
            + @"|stelle?" + Phrase + @"\s+" + Container + @"\s+dar"
            + @"|" + Container + @"\s+" + GermanInfinitive
            + @"|(?:" + PoliteLeadGerman + @")" + Phrase + @"\s+" + GermanTail
            + @"|(?:" + PoliteLeadEnglish + @")(?:\s+please)?\s+" + EnglishCommand
            + @"|(?:" + WishLeadGerman + @")" + Phrase + @"\s+" + GermanTail
            + @"|(?:" + WishLeadEnglish + @")(?:\s+you)?(?:\s+to)?\s+" + EnglishCommand
            + @"|(?:" + WishLeadEnglish + @")\s+" + ObjectPhrase + @"\s+" + EnglishParticiple + @"\s+" + Container
            + @")" + Thanks + @"$",
            Options,
            RegexTimeout);

        /// <summary>
        /// Neutral is the verdict that Evaluate re-checks with IsHarmlessCompanion.
        /// </summary>
        private enum SentenceVerdict
        {
            Neutral,
            Granting,
            Ambiguous,
            Blocking
        }
    }
}
