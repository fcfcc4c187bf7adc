// Stand-in for Windows Indexing Service and its OLE DB provider (MSIDXS), which cannot be had off Windows.
// Compiled into EvreRio.dll when not building on Windows, where it takes the place of System.Data.OleDb.
// The catalog is a folder of documents (relative to the application folder); every file below it is
// read as text and searched for the CONTAINS condition, filtered by filename LIKE and sorted by ORDER BY
// of the SQL that Query.asmx.cs builds.
namespace System.Data.OleDb {
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text.RegularExpressions;

    public class OleDbConnection {
        public OleDbConnection(string connectionString) {
        }

        public void Open() {
        }

        public void Close() {
        }
    }

    public class OleDbDataAdapter {
        private static readonly Regex Sql = new Regex(
            @"^select .*? from (?<catalog>.+?)\.\.SCOPE\(\) where CONTAINS\('(?<contains>(?:[^']|'')*)'\)>0(?<where>.*?)(?: ORDER BY (?<order>.*))?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Term = new Regex(
            @"(?<op>AND NOT|AND|OR)?\s*(?:FORMSOF\(INFLECTIONAL,""(?<stem>[^""]*)""\)|""(?<words>[^""]*)"")",
            RegexOptions.IgnoreCase);
        private static readonly Regex Like = new Regex(@"filename LIKE '(?<pattern>[^']*)'", RegexOptions.IgnoreCase);
        private static readonly Regex Word = new Regex(@"\w+");
        private readonly string sql;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection) {
            sql = selectCommandText;
        }

        public int Fill(DataSet dataSet) {
            Match query = Sql.Match(sql.Trim());
            if (!query.Success) throw new InvalidOperationException("Syntax error in the query: " + sql);
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, query.Groups["catalog"].Value.Trim());
            MatchCollection terms = Term.Matches(query.Groups["contains"].Value.Replace("''", "'"));
            List<List<string>> phrases = new List<List<string>>();
            foreach (Match term in terms) phrases.Add(Words(term.Groups["words"].Value));
            List<Regex> names = new List<Regex>();
            foreach (Match like in Like.Matches(query.Groups["where"].Value))
                names.Add(new Regex("^" + Regex.Escape(like.Groups["pattern"].Value).Replace("%", ".*") + "$", RegexOptions.IgnoreCase));

            DataTable table = new DataTable("Table");
            table.Columns.Add("DocTitle", typeof(string));
            table.Columns.Add("FileName", typeof(string));
            table.Columns.Add("characterization", typeof(string));
            table.Columns.Add("Rank", typeof(int));
            table.Columns.Add("Path", typeof(string));
            table.Columns.Add("size", typeof(long));
            table.Columns.Add("write", typeof(DateTime));
            table.Columns.Add("DocAuthor", typeof(string));

            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
                string name = Path.GetFileName(file);
                if (names.Count > 0 && !names.Exists(n => n.IsMatch(name))) continue;
                string content = File.ReadAllText(file);
                string text = WebUtility.HtmlDecode(Regex.Replace(content, "<[^>]*>", " "));
                List<string> words = Words(text);

                bool found = false;
                int rank = 0;
                for (int t = 0; t < terms.Count; t++) {
                    Match term = terms[t];
                    int hits = Hits(words, term, phrases[t]);
                    rank += hits;
                    string op = term.Groups["op"].Value.ToUpperInvariant();
                    if (op == "OR") found = found || hits > 0;
                    else if (op == "AND") found = found && hits > 0;
                    else if (op == "AND NOT") found = found && hits == 0;
                    else found = hits > 0;
                }
                if (!found) continue;

                FileInfo info = new FileInfo(file);
                string summary = Regex.Replace(text, @"\s+", " ").Trim();
                table.Rows.Add(Html(content, @"<title>(.*?)</title>"), name,
                    summary.Length > 200 ? summary.Substring(0, 200) : summary, rank, info.FullName,
                    info.Length, info.LastWriteTime,
                    Html(content, @"<meta\s+name=""author""\s+content=""(.*?)"""));
            }

            if (query.Groups["order"].Success) {
                table.DefaultView.Sort = query.Groups["order"].Value.Trim();
                table = table.DefaultView.ToTable("Table");
            }
            dataSet.Tables.Add(table);
            return table.Rows.Count;
        }

        // How often the term stands in the words: a phrase as its words in a row, a stem as the start of a word.
        private static int Hits(List<string> words, Match term, List<string> phrase) {
            if (term.Groups["stem"].Success) {
                string stem = term.Groups["stem"].Value.ToLowerInvariant();
                return words.FindAll(w => w.StartsWith(stem, StringComparison.Ordinal)).Count;
            }
            if (phrase.Count == 0) return 0;
            int hits = 0;
            for (int i = 0; i + phrase.Count <= words.Count; i++) {
                int k = 0;
                while (k < phrase.Count && words[i + k] == phrase[k]) k++;
                if (k == phrase.Count) hits++;
            }
            return hits;
        }

        // The words of a text, in lower case.
        private static List<string> Words(string text) {
            List<string> words = new List<string>();
            foreach (Match w in Word.Matches(text.ToLowerInvariant())) words.Add(w.Value);
            return words;
        }

        // The first group of the pattern in an HTML document, decoded; else null.
        private static string Html(string content, string pattern) {
            Match m = Regex.Match(content, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
        }
    }
}
