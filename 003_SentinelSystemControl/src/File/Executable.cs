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
        const string ARGS_SEPERATOR = "☺";

        const char ENV_SEPERATOR = '%';
        const char SPECIAL_SEPERATOR = '?';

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

                string expandedParams = ExpandEnviromentVars(filename);

                string noDir = expandedParams;

                string args = string.Empty;
                int startArgs = expandedParams.IndexOf(ARGS_SEPERATOR);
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

        private string ExpandEnviromentVars(string input)
        {
            return ExpandString(input, ENV_SEPERATOR, EnviromentVarLookup);
        }

        private string EnviromentVarLookup(string input)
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

        private string ExpandString(string input, char seperator, ExpandStringConvertDelegate converter)
        {
            char st = seperator;
            string ss = seperator.ToString();

            if (input.Contains(ss))
            {
                int start = -1;
                int end = -1;
                int currpos = 0;

                while (input.Length >= currpos && input.Substring(currpos).Contains(ss))
                {
                    start = input.IndexOf(st, currpos);
                    currpos = start = start + 1; // Advance past seperator
                    end = input.IndexOf(st, currpos);
                    currpos = end + 1; // Advance currentPos past the current seperator

                    if ((start == -1) || (end == -1))
                    {
                        break;
                    }

                    if (start < end)
                    {
                        string secretStr = input.Substring( start, end - start );
                        string converted = converter( secretStr.Trim( new char[] { st } ));

                        if (String.Compare(secretStr, converted) != 0)
                        {
                            input = input.Replace(ss + secretStr + ss, converted);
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
