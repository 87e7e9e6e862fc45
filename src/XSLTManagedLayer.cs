/*
 * Runs each transform, and each transformer check, in a separate java process, rebuilding the
 * command line every time from the kept class path and transformer class. During a run, every
 * tab-separated line of the child's stdout becomes a call on the shared handler. Entity resolution
 * requests are answered by writing the resolved path to the child's stdin, and stderr lines reach
 * the handler as messages. The single instance keeps its settings between calls, so SetClassPath
 * and SetTransformer affect all later transforms. Success is judged only by the child's exit code.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FMXSLT
{
    /// <summary>
    /// Runs the transforms in a Java transformer (src/java/FMXSLTJavaHandler.java) and passes the
    /// events it reports to FMXSLTJavaHandlerImpl.
    /// </summary>
    internal class XSLTManagedLayer
    {
        // Instance
        private static XSLTManagedLayer m_xsltManagedLayer = null;

        /// <summary>
        /// Joined ahead of the module's folder on -cp, so classes here are found before any class
        /// of the same name there.
        /// </summary>
        private string m_classPath = "";
        /// <summary>
        /// Null until SetTransformer succeeds; while it is null or empty, no factory property is
        /// passed and Java picks its default factory.
        /// </summary>
        private string m_transformerClass = null;

        // Construction
        private XSLTManagedLayer() {}

        /// <summary>
        /// Created lazily on the first call.
        /// </summary>
        public static XSLTManagedLayer GetInstance()
        {
            if(m_xsltManagedLayer == null)
                m_xsltManagedLayer = new XSLTManagedLayer();
            return(m_xsltManagedLayer);
        }

        public unsafe void SetClassPath(byte* classPath)
        {
            m_classPath = Module1.FmStringToManagedString(classPath);
        }

        /// <summary>
        /// Keeps the class only when the Java side can create a TransformerFactory from it.
        /// </summary>
        public unsafe bool SetTransformer(byte* tClass)
        {
            string transformerClass = Module1.FmStringToManagedString(tClass);
            // The check runs the Java side with no file arguments under the current class path, so
            // SetClassPath must come first. On failure the previous choice is kept.
            if (RunJava(transformerClass, new string[0]) != 0)
                return false;
            m_transformerClass = transformerClass;
            return true;
        }

        /// <summary>
        /// The stylesheet parameters come as name, value, name, value... in the host's list.
        /// </summary>
        public unsafe bool TransformXMLFile(byte* xmlFilePath, byte* xslFilePath, byte* outputFilePath, _masterListT* stylesheetParams)
        {
            List<string> arguments = new List<string>
            {
                Module1.FmStringToManagedString(xmlFilePath),
                Module1.FmStringToManagedString(xslFilePath),
                Module1.FmStringToManagedString(outputFilePath)
            };
            // A null result (from an empty or null host list, per the tests) adds nothing. For
            // example, the list first, one, second, two follows the three paths in that order.
            arguments.AddRange(Module1.FmStringListToManagedStringArray(stylesheetParams) ?? new string[0]);
            return RunJava(m_transformerClass, arguments) == 0;
        }

        // One event a line on the Java side's stdout, its fields split by tabs.
        private int RunJava(string transformerClass, IEnumerable<string> arguments)
        {
            IFMXSLTJavaHandler handler = FMXSLTJavaHandlerImpl.GetInstance();
            // The module's own folder is put on the class path so that the main class
            // FMXSLTJavaHandler can be found.
            string moduleFolder = Path.GetDirectoryName(typeof(XSLTManagedLayer).Assembly.Location);
            // For example, a class path of /a.jar and a module in /opt/m on Linux give -cp
            // "/a.jar:/opt/m".
            StringBuilder commandLine = new StringBuilder("-cp " + Quote(m_classPath + Path.PathSeparator + moduleFolder));
            if (!string.IsNullOrEmpty(transformerClass))
                commandLine.Append(" " + Quote("-Djavax.xml.transform.TransformerFactory=" + transformerClass));
            commandLine.Append(" FMXSLTJavaHandler");
            foreach (string argument in arguments)
                commandLine.Append(" " + Quote(argument));

            // Redirecting stdin lets resolution answers be sent. Stdout and stderr are decoded as
            // UTF-8, matching the locale set below.
            ProcessStartInfo startInfo = new ProcessStartInfo("java", commandLine.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Paths and parameters reach Java as UTF-8 whatever the host's locale.
            startInfo.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (Process process = Process.Start(startInfo))
            {
                // Wraps the raw stream in a UTF-8 encoder without a byte order mark, so the first
                // answer does not begin with BOM bytes.
                StreamWriter input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
                // Stderr is read asynchronously while stdout is read on this thread, so a child
                // that fills one pipe cannot stall the other. Message can therefore run on another
                // thread at the same time as the events below.
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) handler.Message(e.Data); };
                process.BeginErrorReadLine();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    // An unknown event name is ignored. A known event with fewer fields than it
                    // reads throws IndexOutOfRangeException, and a non-numeric line or column
                    // throws FormatException.
                    string[] fields = line.Split('\t');
                    switch (fields[0])
                    {
                        case "FatalError":
                            handler.FatalError(fields[1], fields[2], fields[3], int.Parse(fields[4]), int.Parse(fields[5]));
                            break;
                        case "Error":
                            handler.Error(fields[1], fields[2], fields[3], int.Parse(fields[4]), int.Parse(fields[5]));
                            break;
                        case "Warning":
                            handler.Warning(fields[1], fields[2], fields[3], int.Parse(fields[4]), int.Parse(fields[5]));
                            break;
                        case "ResolveEntity":
                            // Flushing sends the answer at once; otherwise it could sit in the
                            // writer's buffer while this loop blocks on the next stdout line.
                            input.WriteLine(handler.ResolveEntity(fields[1], fields[2], fields[3], fields[4]));
                            input.Flush();
                            break;
                        case "StartDocument":
                            handler.StartDocument(fields[1]);
                            break;
                        case "EndDocument":
                            handler.EndDocument();
                            break;
                    }
                }
                // Stdout has already ended, but waiting also lets the asynchronous stderr reading
                // finish before the exit code is read.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // Mono splits the command line as a shell does inside double quotes.
        private static string Quote(string argument)
        {
            // Backslashes are doubled first, then quotes are escaped. For example, C:\x "y"
            // becomes "C:\\x \"y\"".
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
