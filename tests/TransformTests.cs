/*
 * Runs transforms end to end through a real java process: passing parameters, resolving external
 * entities, choosing a transformer factory by class name, and the handler's resolution of entity
 * paths. It also runs the example program on a broken stylesheet. Each transform uses a temporary
 * folder whose document takes its text from an entity file in a subfolder, so the output shows
 * whether resolution worked. The stylesheet prints the parameters, the text and the vendor
 * separated by '|', so each assertion can target one field.
 */
using System.Diagnostics;
using System.IO;
using FMXSLT;
using Xunit;

public unsafe class TransformTests
{
    /// <summary>
    /// The first is the JDK's built-in factory; the second is Xalan's, which loads only with
    /// Xalan's jars on the class path.
    /// </summary>
    private const string JdkFactory = "com.sun.org.apache.xalan.internal.xsltc.trax.TransformerFactoryImpl";
    private const string XalanFactory = "org.apache.xalan.processor.TransformerFactoryImpl";

    // Reports the parameters, the document's text and the transformer's vendor.
    private const string Stylesheet = @"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:output method='text'/>
  <xsl:param name='first'/>
  <xsl:param name='second'/>
  <xsl:template match='/'><xsl:value-of select=""concat($first, '|', $second, '|', /doc, '|', system-property('xsl:vendor'))""/></xsl:template>
</xsl:stylesheet>";

    /// <summary>
    /// Returns the output text only when expected is 1. out.txt is deleted first so that a stale
    /// file cannot pass as a result.
    /// </summary>
    private static string Transform(string folder, int expected, params string[] parameters)
    {
        string output = Path.Combine(folder, "out.txt");
        File.Delete(output);
        Assert.Equal(expected, Module1.TransformXMLFile(Module1.ManagedStringToFmString(Path.Combine(folder, "doc.xml")),
            Module1.ManagedStringToFmString(Path.Combine(folder, "style.xsl")), Module1.ManagedStringToFmString(output),
            ModuleTests.HostList(parameters)));
        return expected == 1 ? File.ReadAllText(output) : null;
    }

    private static string SampleFolder()
    {
        string folder = ModuleTests.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // The entity's system id is relative, so it resolves only against the document's folder,
        // giving the text "entity text".
        File.WriteAllText(Path.Combine(folder, "doc.xml"), "<!DOCTYPE doc [<!ENTITY chapter SYSTEM 'sub/chapter.ent'>]><doc>&chapter;</doc>");
        File.WriteAllText(Path.Combine(folder, "sub", "chapter.ent"), "entity text");
        File.WriteAllText(Path.Combine(folder, "style.xsl"), Stylesheet);
        return folder;
    }

    [Fact]
    public void TransformPassesParametersAndResolvesEntities()
    {
        // Names and values alternate, so the output starts with one|two, then the entity text,
        // then the vendor.
        Assert.StartsWith("one|two|entity text|", Transform(SampleFolder(), 1, "first", "one", "second", "two"));
    }

    // With Xalan on the class path it is also the default factory, so only the kept choice gives the JDK's.
    [Fact]
    public void TransformerIsChosenByClassFromTheClassPath()
    {
        string folder = SampleFolder();
        // Without Xalan's jars the factory check fails and returns 0, leaving the kept choice
        // unchanged.
        Assert.Equal(0, Module1.SetTransformer(Module1.ManagedStringToFmString(XalanFactory)));
        Module1.SetClassPath(Module1.ManagedStringToFmString("/usr/share/java/xalan2.jar:/usr/share/java/serializer.jar"));
        Assert.Equal(1, Module1.SetTransformer(Module1.ManagedStringToFmString(XalanFactory)));
        // No parameters are given, so the first two fields are empty.
        Assert.Equal("||entity text|Apache Software Foundation", Transform(folder, 1));

        Assert.Equal(1, Module1.SetTransformer(Module1.ManagedStringToFmString(JdkFactory)));
        // A failed check keeps the JDK choice made just before, as the next transform's vendor
        // shows.
        Assert.Equal(0, Module1.SetTransformer(Module1.ManagedStringToFmString("no.such.TransformerFactory")));
        Assert.EndsWith("(Xalan XSLTC)", Transform(folder, 1));
        // Restores the empty class path for later tests; the JDK transformer choice stays in
        // place.
        Module1.SetClassPath(Module1.ManagedStringToFmString(""));
    }

    [Fact]
    public void EntitiesResolveAgainstBaseOrCurrentDocument()
    {
        FMXSLTJavaHandlerImpl handler = FMXSLTJavaHandlerImpl.GetInstance();
        // A relative system id resolves against the base URI's folder and comes back as a plain
        // path without the file scheme.
        Assert.Equal("/data/in/sub/a.ent", handler.ResolveEntity("a", null, "file:///data/in/doc.xml", "sub/a.ent"));
        // In the two-argument form a file: URI becomes a path, and an empty system id gives an
        // empty string.
        Assert.Equal("/abs/a.ent", handler.ResolveEntity(null, "file:/abs/a.ent"));
        Assert.Equal("", handler.ResolveEntity(null, ""));
    }

    [Fact]
    public void DocumentStartAndEndSetTheBaseOfEntities()
    {
        FMXSLTJavaHandlerImpl handler = FMXSLTJavaHandlerImpl.GetInstance();
        // With an empty base URI, StartDocument's path serves as the base; after EndDocument the
        // relative id comes back unchanged.
        handler.StartDocument("/data/in/doc.xml");
        Assert.Equal("/data/in/sub/a.ent", handler.ResolveEntity(null, "", "", "sub/a.ent"));
        handler.EndDocument();
        Assert.Equal("sub/a.ent", handler.ResolveEntity(null, "", "", "sub/a.ent"));
    }

    // The host's example run on a broken stylesheet: the transform fails and the native handler reports it.
    [Fact]
    public void BrokenStylesheetFailsAndIsReported()
    {
        string input = SampleFolder();
        // Removing the closing tag makes the stylesheet ill-formed, so every transform fails.
        File.WriteAllText(Path.Combine(input, "style.xsl"), Stylesheet.Replace("</xsl:stylesheet>", ""));
        ProcessStartInfo startInfo = new ProcessStartInfo("mono", "Example.exe " + input + " " + Path.Combine(input, "style.xsl") + " " + Path.Combine(input, "out"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using (Process example = Process.Start(startInfo))
        {
            string errors = example.StandardError.ReadToEnd();
            Assert.Contains("doc.xml: failed", example.StandardOutput.ReadToEnd());
            example.WaitForExit();
            // 1 means at least one file failed, as distinct from 2 for usage errors.
            Assert.Equal(1, example.ExitCode);
            Assert.Contains("Fatal error in file:" + Path.Combine(input, "style.xsl") + " line 6", errors);
        }
    }
}
