using System;
using System.Collections.Generic;
using System.IO;

namespace Library
{
    /// <summary>
    /// Helpers for the command line: parameters given as name=value, and a log file.
    /// </summary>
    public class G
    {
        string name;
        string logPath;

        public G(string name, string logFile, string path)
        {
            this.name = name;
            // The path may use backslashes as folder separators, with or without a trailing one.
            logPath = Path.Combine(path.Replace('\\', Path.DirectorySeparatorChar), logFile);
        }

        /// <summary>
        /// Appends one line with the date and time, the name and the message to the log file.
        /// </summary>
        public void WriteLog(string message)
        {
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + name + " " + message + Environment.NewLine);
        }

        public static string getExecutablePath()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// Each row of parameters is {name, "m" (mandatory) or "o" (optional), default, description}.
        /// The result holds every row's name with the given value or the default; a fault puts an
        /// entry "error" into it.
        /// </summary>
        public static Dictionary<string, string> getParameters(string[] args, string[,] parameters)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            for (int i = 0; i < parameters.GetLength(0); i++)
            {
                result[parameters[i, 0]] = parameters[i, 2];
            }

            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                string key = eq > 0 ? arg.Substring(0, eq) : arg;
                if (eq <= 0 || !result.ContainsKey(key))
                {
                    result["error"] = "Unknown parameter " + arg;
                    return result;
                }
                result[key] = arg.Substring(eq + 1);
            }

            for (int i = 0; i < parameters.GetLength(0); i++)
            {
                if (parameters[i, 1] == "m" && result[parameters[i, 0]] == "")
                {
                    result["error"] = "Missing mandatory parameter " + parameters[i, 0];
                    return result;
                }
            }
            return result;
        }
    }
}
