// The host application's part: transforms the XML files of a folder with one stylesheet through the module.
using System;
using System.IO;

internal static unsafe class Program
{
    private static int Main(string[] args)
    {
        int next = 0;
        // Options come as flag and value pairs before the positional arguments. The loop stops at
        // the first argument that does not start with '-', or when no value follows a flag. For
        // example, "-classpath lib.jar in style.xsl out" leaves next at 2.
        for (; next + 1 < args.Length && args[next].StartsWith("-"); next += 2)
        {
            // An unrecognised flag's value is converted and freed but otherwise ignored.
            byte* value = Module1.ManagedStringToFmString(args[next + 1]);
            if (args[next] == "-classpath")
                Module1.SetClassPath(value);
            else if (args[next] == "-transformer" && Module1.SetTransformer(value) == 0)
            {
                Console.Error.WriteLine("The transformer class " + args[next + 1] + " does not load.");
                return 2;
            }
            Module1.F_Free(value);
        }
        // Three positional arguments are required: the input folder, the stylesheet and the output
        // folder. Any arguments after them become stylesheet parameters.
        if (args.Length - next < 3)
        {
            Console.Error.WriteLine("usage: Example.exe [-classpath PATH] [-transformer CLASS] INPUT_FOLDER STYLESHEET OUTPUT_FOLDER [NAME VALUE]...");
            return 2;
        }
        string outputFolder = args[next + 2];
        Directory.CreateDirectory(outputFolder);
        byte* stylesheet = Module1.ManagedStringToFmString(args[next + 1]);
        _masterListT* parameters = Module1.F_StrListNew(0, 2);
        // Parameters are appended in command-line order, so names and values must alternate, as
        // the managed layer reads them. For example, "first one" sets first to one.
        for (int i = next + 3; i < args.Length; i++)
        {
            byte* parameter = Module1.ManagedStringToFmString(args[i]);
            Module1.F_StrListAppend(parameters, parameter);
            Module1.F_Free(parameter);
        }
        _masterListT* files;
        // With the fourth argument true, files in subfolders are listed as well, ahead of the
        // folder's own files (see the folder listing test).
        Module1.getAllFilesInFolder(args[next], "*.xml", &files, true, true);
        int failures = 0;
        for (int i = 0; i < Module1.F_StrListLen(files); i++)
        {
            byte* file = Module1.F_StrListGet(files, i);
            string path = Module1.FmStringToManagedString(file);
            // Empty files count neither as transformed nor as failures.
            if (Module1.IsEmptyFile(file) == 1)
            {
                Console.WriteLine(path + ": empty, skipped");
                continue;
            }
            // Only the input's file name is kept, so inputs with the same name in different
            // subfolders share one output path.
            string outputPath = Path.Combine(outputFolder, Path.GetFileName(path));
            byte* output = Module1.ManagedStringToFmString(outputPath);
            bool transformed = Module1.TransformXMLFile(file, stylesheet, output, parameters) == 1;
            Module1.F_Free(output);
            Console.WriteLine(path + (transformed ? ": transformed into " + outputPath : ": failed"));
            failures += transformed ? 0 : 1;
        }
        Module1.F_Free(stylesheet);
        // The exit code is 0 when every non-empty file transformed and 1 when any failed; usage
        // and transformer-loading errors return 2 above.
        return failures == 0 ? 0 : 1;
    }
}
