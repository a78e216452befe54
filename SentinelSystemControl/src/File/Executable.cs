using System;
using System.Collections.Generic;
using CompanionLib;
using System.IO;
using System.Collections;
using System.Windows.Forms;

namespace SentinelSystemControl.File
{
    class Executable : File
    {
        const string ARGS_SEPARATOR = "☺";

        const char ENV_SEPARATOR = '%';
        const char SPECIAL_SEPARATOR = '?';

        delegate string ExpandStringConvertDelegate(string conversion);

        public Executable(CompanionClass companion, string ownerName)
            : base(companion, "Executable", ownerName)
        {
            TryToAddMethod("Launch", new ApiObject.Method(this.Launch));
        }

        private void Launch(ref DataDictionary data)
        {
            if (data.ContainsKey("name"))
            {
                string filename = string.Empty;
                object obj;
                data.TryGetValue("name", out obj);

                if (obj is string)
                {
                    filename = obj as string;
                }

                string expandedParams = ExpandEnvironmentVars(filename);

                string noDir = expandedParams;

                string args = string.Empty;
                int startArgs = expandedParams.IndexOf(ARGS_SEPARATOR);
                if (startArgs > 0)
                {
                    noDir = expandedParams.Substring(0, startArgs);
                    args = expandedParams.Substring(startArgs + 1);
                }

                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo (noDir, args));
                }
                catch (Exception ex) { }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        private string ExpandEnvironmentVars(string input)
        {
            return ExpandString(input, ENV_SEPARATOR, EnvironmentVarLookup);
        }

        private string EnvironmentVarLookup(string input)
        {
            string retVal = input;
            IDictionary variables = Environment.GetEnvironmentVariables();
            foreach (DictionaryEntry variable in variables)
            {
                if (String.Equals(input, (string)variable.Key, StringComparison.InvariantCultureIgnoreCase))
                {
                    retVal = (string)variable.Value;
                    break;
                }
            }

            return retVal;
        }

        private string ExpandString(string input, char separator, ExpandStringConvertDelegate converter)
        {
            char st = separator;
            string ss = separator.ToString();

            if (input.Contains(ss))
            {
                int start = -1;
                int end = -1;
                int currpos = 0;

                while (input.Length >= currpos && input.Substring(currpos).Contains(ss))
                {
                    start = input.IndexOf(st, currpos);
                    currpos = start = start + 1; // Advance past separator
                    end = input.IndexOf(st, currpos);
                    currpos = end + 1; // Advance currentPos past the current separator

                    if ((start == -1) || (end == -1))
                    {
                        break;
                    }

                    if (start < end)
                    {
                        string token = input.Substring( start, end - start );
                        string converted = converter( token.Trim( new char[] { st } ));

                        if (String.Compare(token, converted) != 0)
                        {
                            input = input.Replace(ss + token + ss, converted);
                            // The scan goes on after the value, in the new string.
                            currpos = start - 1 + converted.Length;
                        }
                    }
                }
            }

            return input;
        }

    }
}
