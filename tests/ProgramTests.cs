/*
 * Runs the built command-line program as a child process against a local PostgreSQL database and
 * checks its exit code, its printed text and the rows it leaves behind. Each test calls Reset to
 * empty the settings and user tables and add seed settings, then calls Run one or more times. Some
 * tests then read the settings back through Rows. When keys are given, Run starts the program
 * under the script utility, so it gets a pseudo-terminal and reads its yes/no answers from those
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Npgsql;
using Xunit;

// All tests share the stand-in database, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace vpop3settings.Tests
{
    public class ProgramTests
    {
        const string ConnStr = "Server=127.0.0.1;Port=5433;User Id=vpop3;Password=vpop3pass;Database=vpop3;";
        /// <summary>
        /// Output starts with this text unless -q is given. The tests that pass -q compare the
        /// whole output instead.
        /// </summary>
        const string Header = "Settings command line tool";

        /// <summary>
        /// Empties the three tables, then puts in the settings given as name, value pairs.
        /// </summary>
        static NpgsqlConnection Reset(params string[] pairs)
        {
            // The connection is returned open and the caller must dispose it. Most tests dispose
            // it at once, and the permissions test keeps it to add users first.
            NpgsqlConnection conn = new NpgsqlConnection(ConnStr);
            conn.Open();
            new NpgsqlCommand("DELETE FROM settings.settings; DELETE FROM users.users; DELETE FROM users.usersettings", conn).ExecuteNonQuery();
            // Pairs must have an even length. With an odd count, the last name's pairs[n + 1] is
            // past the end and throws IndexOutOfRangeException.
            for (int n = 0; n < pairs.Length; n += 2)
            {
                Insert(conn, "INSERT INTO settings.settings (name, value) VALUES (@p0, @p1)", pairs[n], pairs[n + 1]);
            }
            return conn;
        }

        static void Insert(NpgsqlConnection conn, string sql, params object[] values)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            for (int n = 0; n < values.Length; n++)
            {
                // Parameters are named p0, p1 and so on in the order of values, so the SQL must
                // refer to them as @p0, @p1 in that order.
                cmd.Parameters.AddWithValue("p" + n, values[n]);
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Every setting as name=value, sorted by name.
        /// </summary>
        static string[] Rows()
        {
            List<string> rows = new List<string>();
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnStr))
            {
                conn.Open();
                // The "C" collation orders by byte, so capitals sort first. For example, MIXED
                // comes before Mixed, New and Other, and a leading backslash sorts after all
                // capitals.
                NpgsqlDataReader rdr = new NpgsqlCommand("SELECT name, value FROM settings.settings ORDER BY name COLLATE \"C\"", conn).ExecuteReader();
                while (rdr.Read())
                {
                    rows.Add(rdr.GetString(0) + "=" + rdr.GetString(1));
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Runs the built program with the arguments. Given keys, it runs in a pseudo-terminal
        /// (script) with the keys typed into it.
        /// </summary>
        static (int code, string output) Run(string keys, params string[] args)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "vpop3settings.dll");
            // Without keys, dotnet runs the dll directly with the arguments passed through
            // unchanged.
            ProcessStartInfo psi = new ProcessStartInfo(keys == null ? "dotnet" : "script");
            if (keys == null)
            {
                psi.ArgumentList.Add(dll);
                args.ToList().ForEach(psi.ArgumentList.Add);
            }
            else
            {
                psi.ArgumentList.Add("-qec");
                // script -c takes one shell command line, so each argument is wrapped in single
                // quotes to keep spaces and backslashes intact. -q hides script's own messages,
                // and -e returns the child's exit code.
                psi.ArgumentList.Add("dotnet " + String.Join(" ", new[] { dll }.Concat(args).Select(a => "'" + a + "'")));
                // The typescript that script records is discarded.
                psi.ArgumentList.Add("/dev/null");
            }
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Closing stdin after writing ends the input, so a prompt with no keys left gets
                // end of input instead of hanging.
                p.StandardInput.Write(keys ?? "");
                p.StandardInput.Close();
                // Waits up to 60000 ms. A hung run is killed along with its child processes.
                if (!p.WaitForExit(60000))
                {
                    p.Kill(true);
                }
                // The pseudo-terminal turns each newline into CRLF, so CRLF is folded back to
                // plain newlines before comparing.
                return (p.ExitCode, p.StandardOutput.ReadToEnd().Replace("\r\n", "\n"));
            }
        }

        [Fact]
        public void HelpPrintsUsageWithoutDatabase()
        {
            // Port 1 has no server: help must not try to connect.
            var (code, output) = Run(null, "-p", "1", "-?");
            Assert.Equal(0, code);
            Assert.StartsWith("USE: vpop3settings [options] <COMMAND> <PARAMETERS>\n", output);
            Assert.Contains("   RESETPERMS\n", output);
        }

        [Fact]
        public void SetInsertsThenUpdatesEveryCaseOfTheName()
        {
            Reset("Mixed", "1", "MIXED", "2", "Other", "3").Dispose();

            // The verbatim value holds \n, \t, \r, \\ and \' escapes plus a trailing lone
            // backslash. The expected row shows that they are decoded to control characters, a
            // backslash and a quote, and that the lone backslash stays.
            var (code, output) = Run(null, "SET", "New", @"a\nb\tc\rd\\e\'f\");
            Assert.Equal(0, code);
            Assert.Contains("1 setting(s) inserted", output);

            (code, output) = Run(null, "-q", "SET", "mixed", @"x\ty");
            Assert.Equal(0, code);
            Assert.Equal("2 setting(s) updated\n", output);

            Assert.Equal(new[] { "MIXED=x\ty", "Mixed=x\ty", "New=a\nb\tc\rd\\e'f\\", "Other=3" }, Rows());
        }

        [Fact]
        public void GetMatchesWildcardsIgnoringCaseAndEscapesValues()
        {
            Reset("beta", "b", "Alpine", "x", "alpha", "a'\"\\\n\r\t", "gamma", "al", "\\Svc\\Name", "v").Dispose();

            // ? needs one character after AL and * takes the rest, so alpha and Alpine match.
            // alpha is printed first, which is case-insensitive order rather than byte order.
            var (code, output) = Run(null, "GET", "AL?*");
            Assert.Equal(0, code);
            Assert.StartsWith(Header, output);
            // Printed values escape quote, double quote, backslash, newline, CR and tab with a
            // backslash.
            Assert.EndsWith("\nalpha:a\\'\\\"\\\\\\n\\r\\t\nAlpine:x\n", output);

            (code, output) = Run(null, "-q", "GET", "\\svc\\N?me");
            Assert.Equal("\\Svc\\Name:v\n", output);
        }

        [Fact]
        public void GetDataPrintsValuesOnly()
        {
            Reset("beta", "b", "Alpine", "x", "alpha", "a\\b").Dispose();

            var (code, output) = Run(null, "-q", "GETDATA", "al*");
            Assert.Equal(0, code);
            // Only the values are printed, still escaped, so a\b comes out as a\\b.
            Assert.Equal("a\\\\b\nx\n", output);
        }

        [Fact]
        public void ListPrintsAllSettingsAndOnlyValuesUnderQQ()
        {
            Reset("b", "2", "A", "1", "c", "3\n").Dispose();

            var (code, output) = Run(null, "LIST");
            Assert.Equal(0, code);
            Assert.StartsWith(Header, output);
            Assert.EndsWith("\nA:1\nb:2\nc:3\\n\n", output);

            (code, output) = Run(null, "-qq", "LIST");
            Assert.Equal(0, code);
            Assert.Equal("1\n2\n3\\n\n", output);
        }

        [Fact]
        public void SearchMatchesValues()
        {
            Reset("Path", "C:\\MAIL\\in", "mailname", "other", "z", "my mail").Dispose();

            // SEARCH matches values, not names, so mailname (value other) is skipped. C:\MAIL\in
            // and my mail both contain mail when case is ignored.
            var (code, output) = Run(null, "-q", "SEARCH", "*mail*");
            Assert.Equal(0, code);
            Assert.Equal("Path:C:\\\\MAIL\\\\in\nz:my mail\n", output);

            (code, output) = Run(null, "-q", "SEARCH", "c:\\mail\\*");
            Assert.Equal("Path:C:\\\\MAIL\\\\in\n", output);
        }

        [Fact]
        public void ErrorsPrintMessageAndExitMinusOne()
        {
            var (code, output) = Run(null, "-q", "stray", "LIST");
            // A -1 exit code reads back as 255 because process exit codes are taken as one
            // unsigned byte.
            Assert.Equal(255, code);
            Assert.Equal("Invalid parameter: stray\n", output);

            (code, output) = Run(null, "-d", "x");
            Assert.Equal(255, code);
            // Without -q the header comes first, so only the tail of the output is checked.
            Assert.EndsWith("\nCommand not specified. Use -? for help\n", output);

            (code, output) = Run(null, "-q", "SET", "a");
            Assert.Equal(255, code);
            Assert.Equal("Incorrect number of parameters specified for SET command. Use -? for help\n", output);

            (code, output) = Run(null, "-p", "1", "-w", "secret", "LIST");
            Assert.Equal(255, code);
            Assert.Contains("Unable to connect to database server - ", output);
            Assert.Contains("Connstr: Server=127.0.0.1;Port=1;User Id=vpop3;Password=****;Database=vpop3;", output);
            Assert.DoesNotContain("secret", output);
        }

        [Fact]
        public void ReplacePathsChangesConfirmedPathsOnly()
        {
            // Only values that are C:\Mail itself or start with C:\Mail\, in any case, are offered
            // for change. C:\Mail2 and a value with C:\Mail in the middle are never shown.
            Reset("a", "C:\\Mail", "b", "c:\\mail\\Store", "c", "C:\\Mail2", "d", "x C:\\Mail\\y").Dispose();

            // The keys answer n and then y. The rows show that only b is rewritten, with the
            // matched prefix replaced and \Store kept.
            var (code, output) = Run("ny", "-q", "REPLACEPATHS", "C:\\Mail", "E:\\New");
            Assert.Equal(0, code);
            Assert.Contains("Change 'c:\\mail\\Store' -> 'E:\\New\\Store' ? (y/N)y - Changing - Changed", output);
            Assert.DoesNotContain("C:\\Mail2", output);
            Assert.DoesNotContain("x C:", output);
            Assert.Equal(new[] { "a=C:\\Mail", "b=E:\\New\\Store", "c=C:\\Mail2", "d=x C:\\Mail\\y" }, Rows());
        }

        [Fact]
        public void ResetPermsShowsAndResetsWhatIsConfirmed()
        {
            // Two settings differ only in case, and each one's value is shown and offered for
            // reset separately.
            using (NpgsqlConnection conn = Reset("\\Service-7\\~Bindings", "10.1.2.3|80~0.0.0.0|25",
                "MailHttpAllowed.dat", "0\n1|2|10.0.0.0|255.0.0.0|0|\n0|0||1|0|bob\nshort|line",
                "MAILHTTPALLOWED2.DAT", "0\n1|0||2|0|\n1|0||0|0|"))
            {
                Insert(conn, "INSERT INTO users.users (usernumber, username) VALUES (1, @p0), (2, @p1), (3, @p2)", "alice", "bob", "carol");
                // The Administrator data name is written in three cases. Users 1 and 3 have value
                // 1 and user 2 has 0, so only users 1 and 3 are listed.
                Insert(conn, "INSERT INTO users.usersettings (usernumber, dataname, datavalue) VALUES (1, @p0, '1'), (2, @p1, '0'), (3, @p2, '1'), (2, 'other', '1')",
                    "Administrator", "administrator", "ADMINISTRATOR");
            }

            // The keys y, n, y answer the three reset prompts in the order the blocks are shown:
            // bindings, webmail, then admin area.
            var (code, output) = Run("yny", "-q", "RESETPERMS");
            Assert.Equal(0, code);
            foreach (string shown in new[] {
                "IP address 10.1.2.3 - Port 80\nAny IP address - Port 25\nReset to default",
                "Webmail access permissions are:\nAllow 10.0.0.0/255.0.0.0 (all users)\nDeny Local Nets (specified users)\nReset",
                "Admin Area access permissions are:\nAllow Routers (all users)\nAllow Any (all users)\nReset",
                " - alice\n", " - carol\n" })
            {
                Assert.Contains(shown, output);
            }
            Assert.DoesNotContain(" - bob", output);
            // The declined webmail setting keeps its value, while the two confirmed settings hold
            // the program's reset values.
            Assert.Equal(new[] { "MAILHTTPALLOWED2.DAT=0\n", "MailHttpAllowed.dat=0\n1|2|10.0.0.0|255.0.0.0|0|\n0|0||1|0|bob\nshort|line",
                "\\Service-7\\~Bindings=0.0.0.0|5108" }, Rows());
        }
    }
}
