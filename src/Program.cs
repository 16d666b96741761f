/*
 * Command-line tool that reads and edits rows of the settings.settings table in a PostgreSQL
 * database through Npgsql, and that can walk through a guided repair of web access settings. Main
 * parses options and one command word, opens a single NpgsqlConnection, checks the argument count
 * for that command and hands the connection to exactly one static handler, then closes it. GET,
 * GETDATA, LIST and SEARCH print rows through EscapeString so that multi-line values stay on one
 * line, and SET decodes the same backslash escapes before writing. REPLACEPATHS and RESETPERMS are
 * interactive and wait for single key presses before each update.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using System.Globalization;

namespace vpop3settings
{
    /// <summary>
    /// All state lives in locals of Main; the handlers share nothing but the open connection passed
    /// to them.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns 0 after help or after a command runs, and -1 for an invalid parameter, a missing
        /// command, a failed connection or a wrong argument count; errors caught inside the
        /// handlers are only printed, so those runs still end with 0.
        /// </summary>
        static int Main(string[] args)
        {
            // -q hides the banner; -qq also sets veryquiet, which only LIST uses to print values
            // without names.
            bool quiet = false;
            bool veryquiet = false;
            // Connection defaults, each replaced by the value that follows its switch; the port
            // stays text and is not parsed.
            string host = "127.0.0.1";
            string port = "5433";
            string username = "vpop3";
            string pass = "vpop3pass";
            string db = "vpop3";
            string action = "";
            // Words after the command word; the count is checked per command: 1 for GET, GETDATA
            // and SEARCH, 2 for SET and REPLACEPATHS, 0 for LIST and RESETPERMS.
            List<string> remaining = new List<string>(3);
            CultureInfo ci = new CultureInfo("en-US");
            // Holds the last switch seen and is never cleared, so '-h a b' leaves host as b; a
            // value seen before any switch hits the default case and aborts.
            string currentswitch = "";

            foreach (string arg in args)
            {
                // Options are only parsed before the command word, so they must come first; after
                // it even an argument starting with '-' is taken as a parameter.
                if (action != "")
                {
                    // we have the command already, so all else is a remaining command
                    remaining.Add(arg);
                }
                else
                {
                    // Help is only recognised before the command word and exits before any
                    // connection is attempted.
                    if (arg == "-?")
                    {
                        Console.WriteLine("USE: vpop3settings [options] <COMMAND> <PARAMETERS>");
                        Console.WriteLine("Options are:");
                        Console.WriteLine("  -h <VPOP3 PostgreSQL server address> (default 127.0.0.1)");
                        Console.WriteLine("  -p <VPOP3 PostgreSQL server port> (default 5433)");
                        Console.WriteLine("  -u <VPOP3 PostgreSQL username> (default vpop3)");
                        Console.WriteLine("  -w <VPOP3 PostgreSQL password> (default vpop3pass");
                        Console.WriteLine("  -d <VPOP3 PostgreSQL database> (default vpop3)");
                        Console.WriteLine("  -q ( don't display header )");
                        Console.WriteLine("Commands are:");
                        Console.WriteLine("   GET <setting name>");
                        Console.WriteLine("   GETDATA <setting name> ( get data only )");
                        Console.WriteLine("   SET <setting name> <setting data>");
                        Console.WriteLine("   SEARCH <data substring>");   // can use wildcards: returns all settings whose data match the search term
                        Console.WriteLine("   REPLACEPATHS <old path> <new path>");   // replaces instances of the old path with the new one in all settings
                        Console.WriteLine("   LIST");                      // lists all settings
                        Console.WriteLine("   RESETPERMS");                      // resets admin permissions so that login is possible
                        return 0;
                    }

                    // Command words match ignoring case and are stored upper-cased, so 'list' and
                    // 'List' both reach the LIST branch below.
                    if (String.Compare(arg, "LIST", true) == 0 || String.Compare(arg, "SEARCH", true) == 0 || String.Compare(arg, "REPLACEPATHS", true) == 0 || String.Compare(arg, "GET", true) == 0 || String.Compare(arg, "GETDATA", true) == 0 || String.Compare(arg, "RESETPERMS", true) == 0 || String.Compare(arg, "SET", true) == 0)
                    {
                        // command
                        action = arg.ToUpper();
                    }
                    else if (arg == "-q")
                    {
                        // quiet command
                        quiet = true;
                    }
                    else if (arg == "-qq")
                    {
                        // quiet command
                        quiet = true;
                        veryquiet = true;
                    }
                    else if (arg.StartsWith("-", true, ci))
                    {
                        // set current switch
                        currentswitch = arg;
                    }
                    else
                    {
                        // switch arg indicated in currentswitch
                        switch (currentswitch)
                        {
                            case "-h":
                                host = arg;
                                break;
                            case "-p":
                                port = arg;
                                break;
                            case "-u":
                                username = arg;
                                break;
                            case "-w":
                                pass = arg;
                                break;
                            case "-d":
                                db = arg;
                                break;


                            default:
                                Console.WriteLine("Invalid parameter: {0}", arg);
                                return -1;
                        }
                    }
                }
            }

            if (!quiet)
            {
                Console.WriteLine("Settings command line tool for VPOP3 v1.1- (c) 2013 Example Mail Tools");
            }

            if (action == "")
            {
                Console.WriteLine("Command not specified. Use -? for help");
                return -1;
            }

            // build connection string
            string connstr = String.Format("Server={0};Port={1};User Id={2};Password={3};Database={4};", host, port, username, pass, db);
            // The password goes into the string unchanged; the failure message below rebuilds it
            // with the password masked.
            NpgsqlConnection conn = new NpgsqlConnection(connstr);
            try
            {
                conn.Open();
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to connect to database server - {0}", exc.Message);
                Console.WriteLine("Connstr: {0}", String.Format("Server={0};Port={1};User Id={2};Password=****;Database={3};", host, port, username, db));
                return -1;
            }

            // do action
            if (action == "GET")
            {
                if (remaining.Count != 1)
                {
                    Console.WriteLine("Incorrect number of parameters specified for GET command. Use -? for help");
                    return -1;
                }

                // GET reuses the name-pattern listing, so wildcards in the name also work and
                // several rows can print.
                GetSettingList(conn, remaining[0], false);
            }
            else if (action == "GETDATA")
            {
                if (remaining.Count != 1)
                {
                    Console.WriteLine("Incorrect number of parameters specified for GET command. Use -? for help");
                    return -1;
                }

                // Passing true makes the listing print values only.
                GetSettingList(conn, remaining[0], true);
            }
            else if (action == "SEARCH")
            {
                if (remaining.Count != 1)
                {
                    Console.WriteLine("Incorrect number of parameters specified for SEARCH command. Use -? for help");
                    return -1;
                }

                SearchSettings(conn, remaining[0]);
            }
            else if (action == "REPLACEPATHS")
            {
                if (remaining.Count != 2)
                {
                    Console.WriteLine("Incorrect number of parameters specified for REPLACEPATHS command. Use -? for help");
                    return -1;
                }

                ReplacePaths(conn, remaining[0], remaining[1]);
            }
            else if (action == "SET")
            {
                // Exact count check: a value with spaces must reach the program as one argument,
                // since extra words are rejected rather than joined.
                if (remaining.Count != 2)
                {
                    Console.WriteLine("Incorrect number of parameters specified for SET command. Use -? for help");
                    return -1;
                }

                SetSetting(conn, remaining[0], remaining[1]);
            }
            else if (action == "LIST")
            {
                if (remaining.Count != 0)
                {
                    Console.WriteLine("Incorrect number of parameters specified for LIST command. Use -? for help");
                    return -1;
                }

                // LIST is a name listing for '*', which the pattern conversion turns into '%' so
                // every name matches; -qq selects data-only output.
                GetSettingList(conn, "*", veryquiet);
            }
            else if (action == "RESETPERMS")
            {
                if (remaining.Count != 0)
                {
                    Console.WriteLine("Incorrect number of parameters specified for LIST command. Use -? for help");
                    return -1;
                }

                ResetAdminPermissions(conn);
            }

            // The error returns above leave without reaching this close.
            conn.Close();

            return 0;
        }


        /// <summary>
        /// Writes one setting: decodes escapes in value, tries an UPDATE matching the name ignoring
        /// case and, when no row changed, an INSERT with the same parameters.
        /// </summary>
        static void SetSetting(NpgsqlConnection conn, string name, string value)
        {
            // convert characters
            string newvalue = "";
            // Backslash escapes: \n, \r and \t become the control characters, and a backslash
            // before any other character yields that character, so a doubled backslash gives one.
            // Example: a\tb becomes 'a', tab, 'b'. A backslash as the last character is kept as
            // is, as there is nothing after it to read.
            for (int n = 0; n < value.Length; n++)
            {
                char ch = value[n];

                if (ch == '\\' && (n < value.Length - 1))
                {
                    // The pre-increment consumes the escaped character so the loop does not visit
                    // it again.
                    ch = value[++n];
                    if (ch == 'n')
                    {
                        newvalue += '\n';
                    }
                    else if (ch == 'r')
                    {
                        newvalue += '\r';
                    }
                    else if (ch == 't')
                    {
                        newvalue += '\t';
                    }
                    else
                    {
                        newvalue += ch;
                    }
                }
                else
                {
                    newvalue += ch;
                }
            }

            // The loop is left through break after a reported success or a printed exception.
            while (true)
            {
                // Both sides of the name test are upper-cased, so an existing row is found
                // whatever case was typed; names that differ only in case would all be updated,
                // and the printed count shows that.
                NpgsqlCommand cmd = new NpgsqlCommand("UPDATE settings.settings SET value=:value WHERE UPPER(name)=UPPER(:name)", conn);
                NpgsqlParameter parmval = new NpgsqlParameter("value", NpgsqlTypes.NpgsqlDbType.Varchar);
                NpgsqlParameter parmname = new NpgsqlParameter("name", NpgsqlTypes.NpgsqlDbType.Varchar);
                cmd.Parameters.Add(parmval);
                cmd.Parameters.Add(parmname);

                parmval.Value = newvalue;
                parmname.Value = name;

                try
                {
                    int rowsaffected = cmd.ExecuteNonQuery();
                    if (rowsaffected > 0)
                    {
                        Console.WriteLine(String.Format("{0} setting(s) updated", rowsaffected));
                        break;
                    }
                }
                catch (Exception err)
                {
                    Console.WriteLine(err.ToString());
                    break;
                }

                // otherwise try and inesrt setting 
                cmd.CommandText = "INSERT INTO settings.settings (name, value) VALUES(:name, :value)";
                try
                {
                    int rowsaffected = cmd.ExecuteNonQuery();
                    if (rowsaffected > 0)
                    {
                        Console.WriteLine(String.Format("{0} setting(s) inserted", rowsaffected));
                        break;
                    }
                }
                catch (Exception err)
                {
                    Console.WriteLine(err.ToString());
                    break;
                }
            }
        }

        /// <summary>
        /// Prints settings whose names match the shell-style pattern, sorted by upper-cased name,
        /// one per line as name:value, or the value alone when veryquiet is set.
        /// </summary>
        static void GetSettingList(NpgsqlConnection conn, string search, bool veryquiet)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT name,value FROM settings.settings WHERE name ILIKE :value1 ORDER BY UPPER(name)", conn))
            {
                try
                {
                    NpgsqlParameter parmval1 = new NpgsqlParameter("value1", NpgsqlTypes.NpgsqlDbType.Varchar);
                    cmd.Parameters.Add(parmval1);
                    // Shell-style wildcards become LIKE wildcards: * becomes %, ? becomes _. LIST
                    // passes "*", which matches every name. Backslashes are doubled first, as
                    // ILIKE treats a backslash as its escape character.
                    parmval1.Value = search.Replace("\\", "\\\\").Replace('*', '%').Replace('?', '_');

                    NpgsqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // EscapeString keeps every row on one output line; a value 'a', newline,
                        // 'b' prints as a\nb.
                        string data = EscapeString(rdr[1].ToString());
                        if (veryquiet)
                        {
                            Console.WriteLine(String.Format("{0}", data));
                        }
                        else
                        {
                            Console.WriteLine(String.Format("{0}:{1}", rdr[0], data));
                        }
                    }
                }
                catch (Exception err)
                {
                    // Query errors are printed, not thrown, so Main still returns 0.
                    Console.WriteLine(err.ToString());
                }

            }
        }

        /// <summary>
        /// Same pattern handling as GetSettingList but tested against the value column, and the
        /// name is always printed. The pattern must match the whole value, so a substring search
        /// needs stars: SEARCH *mail* sends %mail%.
        /// </summary>
        static void SearchSettings(NpgsqlConnection conn, string search)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT name,value FROM settings.settings WHERE value ILIKE :search ORDER BY UPPER(name)", conn))
            {
                try
                {
                    NpgsqlParameter parmsearch= new NpgsqlParameter("search", NpgsqlTypes.NpgsqlDbType.Varchar);
                    cmd.Parameters.Add(parmsearch);
                    parmsearch.Value = search.Replace("\\", "\\\\").Replace('*', '%').Replace('?', '_');

                    NpgsqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        string data = EscapeString(rdr[1].ToString());
                        Console.WriteLine(String.Format("{0}:{1}", rdr[0], data));
                    }
                }
                catch (Exception err)
                {
                    Console.WriteLine(err.ToString());
                }
 
            }
        }
        /// <summary>
        /// Offers, one setting at a time, to rewrite values that equal oldpath or start with
        /// oldpath followed by a backslash, ignoring case; each change needs a Y key press.
        /// </summary>
        static void ReplacePaths(NpgsqlConnection conn, string oldpath, string newpath)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT name,value FROM settings.settings WHERE value ILIKE :search1 OR value ILIKE :search2 ORDER BY UPPER(name)", conn))
            {
                try
                {
                    // Backslashes are doubled because ILIKE uses backslash as its escape. search1
                    // matches a value equal to oldpath, and search2 adds an escaped backslash and
                    // % for anything below it. Example: oldpath C:\Mail matches 'c:\mail' and
                    // 'C:\Mail\Data' but not 'C:\Mailbox'.
                    string oldpathesc = oldpath.Replace("\\", "\\\\");
                    string oldpathescsubdirs = oldpathesc + "\\\\%";
                    NpgsqlParameter parmsearch1 = new NpgsqlParameter("search1", NpgsqlTypes.NpgsqlDbType.Varchar);
                    NpgsqlParameter parmsearch2 = new NpgsqlParameter("search2", NpgsqlTypes.NpgsqlDbType.Varchar);
                    cmd.Parameters.Add(parmsearch1);
                    cmd.Parameters.Add(parmsearch2);
                    parmsearch1.Value = oldpathesc;
                    parmsearch2.Value = oldpathescsubdirs;

                    NpgsqlDataReader rdr = cmd.ExecuteReader();

                    // don't read and change the db at the same time - read into a directory, then do the updates after the reader has completed
                    Dictionary<string, string> changes = new Dictionary<string, string>();
                    while (rdr.Read())
                    {
                        changes.Add(rdr[0].ToString(), rdr[1].ToString());
                    }
                    // Closing the reader here frees the connection for chgcmd below.
                    rdr.Close();

                    // Unlike SetSetting, this UPDATE matches the name exactly, using the name as
                    // it was read from the table.
                    NpgsqlCommand chgcmd = new NpgsqlCommand("UPDATE settings.settings SET value=:value WHERE name=:name", conn);
                    NpgsqlParameter parmval = new NpgsqlParameter("value", NpgsqlTypes.NpgsqlDbType.Varchar);
                    NpgsqlParameter parmname = new NpgsqlParameter("name", NpgsqlTypes.NpgsqlDbType.Varchar);
                    chgcmd.Parameters.Add(parmval);
                    chgcmd.Parameters.Add(parmname);

                    foreach (KeyValuePair<string, string> pair in changes)
                    {
                        string newpath2 = pair.Value.Replace(oldpath, newpath);

                        // The ignore-case search must find oldpath at position 0, and the new
                        // value keeps whatever followed it. Example: value C:\Mail\Data, oldpath
                        // c:\mail, newpath D:\VM gives D:\VM\Data.
                        int pos = pair.Value.IndexOf(oldpath, StringComparison.InvariantCultureIgnoreCase);
                        if (pos == 0)
                        {
                            // we need to check to make sure the existing result matches here
                            newpath2 = newpath + pair.Value.Substring(pos + oldpath.Length);

                            Console.WriteLine("\n\n" + pair.Key + "\n===================");
                            Console.Write(String.Format("Change '{0}' -> '{1}' ? (y/N)", pair.Value, newpath2));
                            string choice;
                            do
                            {
                                // ReadKey echoes the key; a lower-case y is accepted through
                                // ToUpper, and Enter counts as No because only Y updates.
                                choice = Console.ReadKey(false).KeyChar.ToString().ToUpper();
                            } while (choice != "Y" && choice != "N" && choice != "\r");

                            if (choice == "Y")
                            {
                                Console.Write(" - Changing");
                                parmval.Value = newpath2;
                                parmname.Value = pair.Key;

                                // Zero rows means no row had exactly that name at update time.
                                int rowsaffected = chgcmd.ExecuteNonQuery();
                                if (rowsaffected > 0)
                                {
                                    Console.Write(" - Changed");
                                }
                                else
                                {
                                    Console.Write(" - Change FAILED!!!!");
                                }
                            }

                            Console.WriteLine("");
                        }
                    }
                }
                catch (Exception err)
                {
                    // An exception ends the remaining prompts; changes already made are not undone
                    // here.
                    Console.WriteLine(err.ToString());
                }
            }
        }


        /// <summary>
        /// Backslash is replaced first so the backslashes added for later characters are not
        /// doubled again. Each escape here is one SetSetting decodes, including \' and \", so a
        /// printed value can be passed back to SET unchanged.
        /// </summary>
        static string EscapeString(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\t", "\\t");
        }


        /// <summary>
        /// Interactive check in a fixed order: web base folder, service bindings, web access list,
        /// admin access list, then admin users. Only the bindings and the two access lists can be
        /// reset, each to a fixed value and only after a Y key.
        /// </summary>
        static void ResetAdminPermissions(NpgsqlConnection conn)
        {
            Console.WriteLine("\nChecking Webmail folder");
            string wmpath;
            string fixstr;
            // The doubled backslashes form ILIKE escapes, each pair matching one backslash in the
            // setting name.
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT name,value FROM settings.settings WHERE name ILIKE '\\\\MailHttpServer\\\\~MailHttpBasePath'", conn))
            {
                NpgsqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    wmpath = dr[1].ToString();
                    Console.WriteLine("Webmail folder is: {0}", wmpath);

                    // check index.html exists
                    string indfile = wmpath + "\\index.html";
                    // Only checks that index.html exists in the folder named by the setting; if
                    // the row is missing nothing is printed for this step.
                    if (!System.IO.File.Exists(indfile))
                    {
                        Console.WriteLine("Basic Webmail folder content check failed - check this folder contains correct files, or use the 'VPOP3Settings REPLACEPATHS' command to reset the path");
                    }
                    else
                    {
                        Console.WriteLine("Basic Webmail folder content check passed");
                    }
                }
                dr.Close();
            }

            Console.WriteLine("\n\nChecking Webmail service bindings");
            // wmpath is reused for each setting's value; clearing it means a missing row yields an
            // empty value.
            wmpath = "";
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT name,value FROM settings.settings WHERE name ILIKE '\\\\Service-7\\\\~Bindings'", conn))
            {
                NpgsqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    wmpath = dr[1].ToString();
                }
                dr.Close();
            }

            string[] lines;

            // The bindings value is '~'-separated entries of 'address|port'; entries with fewer
            // than two fields are skipped, so an empty value lists nothing.
            lines = wmpath.Split('~');

            Console.WriteLine("Webmail service bindings are:");
            foreach (string line in lines)
            {
                string[] flds = line.Split('|');
                if (flds.Length < 2)
                {
                    continue;
                }

                if (flds[0] == "0.0.0.0")
                {
                    Console.Write("Any IP address - ");
                }
                else
                {
                    Console.Write("IP address {0} - ", flds[0]);
                }

                Console.WriteLine("Port {0}", flds[1]);
            }
            // The whole value is compared, so an extra binding or a missing row also brings up the
            // prompt to store the single default binding.
            if (wmpath != "0.0.0.0|5108")
            {
                Console.WriteLine("Reset to default (Any IP address, port 5108)? y/N");
                do
                {
                    fixstr = Console.ReadKey(false).KeyChar.ToString().ToUpper();
                } while (fixstr != "Y" && fixstr != "N" && fixstr != "\r");

                if (fixstr == "Y")
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand("UPDATE settings.settings SET value='0.0.0.0|5108' WHERE name ILIKE '\\\\Service-7\\\\~Bindings'", conn))
                    {
                        int rowschanged = cmd.ExecuteNonQuery();

                        if (rowschanged > 0)
                        {
                            Console.WriteLine("\nChanged");
                        }
                        else
                        {
                            Console.WriteLine("\nChange FAILED!!!!");
                        }
                    }
                }
            }

            Console.WriteLine("\n\nChecking Webmail permissions");
            wmpath = "";
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT name,value FROM settings.settings WHERE name ILIKE 'MAILHTTPALLOWED.DAT'", conn))
            {
                NpgsqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    wmpath = dr[1].ToString();
                }
                dr.Close();
            }
            // Each access line has six '|' fields: field 0 '0' means deny, field 1 '2' prints
            // fields 2 and 3 joined by '/', field 1 '0' maps field 3 codes 1, 2 and 0 to Local
            // Nets, Routers and Any, and a non-empty field 5 marks a user restriction. Lines with
            // another field count are skipped.
            lines = wmpath.Split('\n');
            Console.WriteLine("Webmail access permissions are:");
            foreach (string line in lines)
            {
                string[] flds = line.Split('|');
                if (flds.Length == 6)
                {
                    if (flds[0] == "0")
                    {
                        Console.Write("Deny ");
                    }
                    else
                    {
                        Console.Write("Allow ");
                    }

                    if (flds[1] == "2")
                    {
                        Console.Write("{0}/{1}", flds[2], flds[3]);
                    }
                    else if (flds[1] == "0")
                    {
                        if (flds[3] == "1")
                        {
                            Console.Write("Local Nets");
                        }
                        else if (flds[3] == "2")
                        {
                            Console.Write("Routers");
                        }
                        else if (flds[3] == "0")
                        {
                            Console.Write("Any");
                        }
                    }

                    if (flds[5] != "")
                    {
                        Console.Write(" (specified users)");
                    }
                    else
                    {
                        Console.Write(" (all users)");
                    }
                    Console.WriteLine("");
                }
            }

            // The prompt appears whether or not any entries were listed.
            Console.WriteLine("Reset to allow full permissions (you should check the settings later)? y/N");
            do
            {
                fixstr = Console.ReadKey(false).KeyChar.ToString().ToUpper();
            } while (fixstr != "Y" && fixstr != "N" && fixstr != "\r");

            if (fixstr == "Y")
            {
                // The C# \n puts a real newline in the value: a first line '0', which the listing
                // skips, then '1|0||0|0|', which the listing above shows as 'Allow Any (all
                // users)'.
                using (NpgsqlCommand cmd = new NpgsqlCommand("UPDATE settings.settings SET value='0\n1|0||0|0|' WHERE name ILIKE 'MAILHTTPALLOWED.DAT'", conn))
                {
                    int rowschanged = cmd.ExecuteNonQuery();

                    if (rowschanged > 0)
                    {
                        Console.WriteLine("\nChanged");
                    }
                    else
                    {
                        Console.WriteLine("\nChange FAILED!!!!");
                    }
                }
            }

            Console.WriteLine("\n\nChecking Admin Area permissions");
            wmpath = "";
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT name,value FROM settings.settings WHERE name ILIKE 'MAILHTTPALLOWED2.DAT'", conn))
            {
                NpgsqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    wmpath = dr[1].ToString();
                }
                dr.Close();
            }

            // Same line format and labels as the web access list above.
            lines = wmpath.Split('\n');
            Console.WriteLine("Admin Area access permissions are:");
            foreach (string line in lines)
            {
                string[] flds = line.Split('|');
                if (flds.Length == 6)
                {
                    if (flds[0] == "0")
                    {
                        Console.Write("Deny ");
                    }
                    else
                    {
                        Console.Write("Allow ");
                    }

                    if (flds[1] == "2")
                    {
                        Console.Write("{0}/{1}", flds[2], flds[3]);
                    }
                    else if (flds[1] == "0")
                    {
                        if (flds[3] == "1")
                        {
                            Console.Write("Local Nets");
                        }
                        else if (flds[3] == "2")
                        {
                            Console.Write("Routers");
                        }
                        else if (flds[3] == "0")
                        {
                            Console.Write("Any");
                        }
                    }

                    if (flds[5] != "")
                    {
                        Console.Write(" (specified users)");
                    }
                    else
                    {
                        Console.Write(" (all users)");
                    }
                    Console.WriteLine("");
                }
            }

            Console.WriteLine("Reset to allow full permissions (you should check the settings later)? y/N");
            do
            {
                fixstr = Console.ReadKey(false).KeyChar.ToString().ToUpper();
            } while (fixstr != "Y" && fixstr != "N" && fixstr != "\r");

            if (fixstr == "Y")
            {
                // The new value holds only the line '0', so a later listing shows no entries.
                using (NpgsqlCommand cmd = new NpgsqlCommand("UPDATE settings.settings SET value='0\n' WHERE name ILIKE 'MAILHTTPALLOWED2.DAT'", conn))
                {
                    int rowschanged = cmd.ExecuteNonQuery();

                    if (rowschanged > 0)
                    {
                        Console.WriteLine("\nChanged");
                    }
                    else
                    {
                        Console.WriteLine("\nChange FAILED!!!!");
                    }
                }
            }

            Console.WriteLine("\n\nChecking Admin Users");
            Console.WriteLine("Administrator user names are:");
            wmpath = "";
            // Lists users whose usersettings row named 'administrator' (any case) has value '1';
            // nothing is changed here.
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT username FROM users.users INNER JOIN users.usersettings USING(usernumber) WHERE dataname ILIKE 'administrator' AND datavalue='1'", conn))
            {
                NpgsqlDataReader dr = cmd.ExecuteReader();


                while (dr.Read())
                {
                    Console.WriteLine(" - {0}", dr[0].ToString());
                }
                dr.Close();
            }

            // The address printed matches the default binding that the reset above can write.
            Console.WriteLine("\n\nGo to http://127.0.0.1:5108 and login as one of the above users");
        }
        
    }
}
