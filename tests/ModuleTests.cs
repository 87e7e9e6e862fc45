/*
 * Calls the module's helpers directly: UTF-8 conversion in both directions, host string lists to
 * arrays, folder listing, the empty-file check, and the setup and teardown of the module's runtime
 * state on load and domain unload. NewFolder and HostList also serve TransformTests, which builds
 * its temporary folders and parameter lists with them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// The module keeps one transformer choice, one class path and one current document.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
    internal static string NewFolder()
    {
        // A fresh GUID-named folder under the temp path keeps tests apart; the folders are not
        // removed afterwards.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static _masterListT* HostList(params string[] strings)
    {
        // Built with the same calls the example program uses; calling it with no strings gives an
        // empty list.
        _masterListT* list = Module1.F_StrListNew(0, 2);
        foreach (string s in strings)
            Module1.F_StrListAppend(list, Module1.ManagedStringToFmString(s));
        return list;
    }

    [Fact]
    public void StringsRoundTripThroughUtf8()
    {
        // Mixes two-, three- and four-byte UTF-8 characters; the last is a surrogate pair in
        // UTF-16.
        string text = "Grüße, 日本, \U0001F600!";
        byte* utf8 = Module1.ManagedStringToFmString(text);
        // The expected bytes include a terminating zero, so the conversion must also end the
        // string with one.
        byte[] expected = Encoding.UTF8.GetBytes(text + "\0");
        byte[] actual = new byte[expected.Length];
        Marshal.Copy((IntPtr)utf8, actual, 0, actual.Length);
        Assert.Equal(expected, actual);
        Assert.Equal(text, Module1.FmStringToManagedString(utf8));
        // A null input gives null rather than an empty string.
        Assert.True(Module1.ManagedStringToFmString(null) == null);
        Assert.True(Module1.UTF8ToUTF16(null) == null);
    }

    [Fact]
    public void HostListBecomesArrayInOrder()
    {
        // An empty string is kept as an element, while an empty list, like a null one, gives null
        // rather than an empty array.
        Assert.Equal(new[] { "name", "välue", "" }, Module1.FmStringListToManagedStringArray(HostList("name", "välue", "")));
        Assert.Null(Module1.FmStringListToManagedStringArray(HostList()));
        Assert.Null(Module1.FmStringListToManagedStringArray(null));
    }

    [Fact]
    public void FolderListingFiltersAndPutsSubfoldersFirst()
    {
        string folder = NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        foreach (string file in new[] { "a.xml", "b.txt", "sub/c.xml" })
            File.WriteAllText(Path.Combine(folder, file), "<x/>");
        _masterListT* files;
        Module1.getAllFilesInFolder(folder, "*.xml", &files, true, true);
        // The recursive listing returns full paths, puts the subfolder's c.xml before the
        // top-level a.xml, and drops b.txt.
        Assert.Equal(new[] { Path.Combine(folder, "sub", "c.xml"), Path.Combine(folder, "a.xml") },
            Module1.FmStringListToManagedStringArray(files));
        // With the fourth argument false, subfolders are not searched.
        Module1.getAllFilesInFolder(folder, "*.xml", &files, false, true);
        Assert.Equal(new[] { Path.Combine(folder, "a.xml") }, Module1.FmStringListToManagedStringArray(files));
    }

    [Fact]
    public void OnlyAnExistingEmptyFileIsEmpty()
    {
        string folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "empty.xml"), "");
        File.WriteAllText(Path.Combine(folder, "full.xml"), "<x/>");
        Assert.Equal(1, Module1.IsEmptyFile(Module1.ManagedStringToFmString(Path.Combine(folder, "empty.xml"))));
        Assert.Equal(0, Module1.IsEmptyFile(Module1.ManagedStringToFmString(Path.Combine(folder, "full.xml"))));
        // A missing file, an empty path and null all give 0, so only 1 means an existing empty
        // file.
        Assert.Equal(0, Module1.IsEmptyFile(Module1.ManagedStringToFmString(Path.Combine(folder, "missing.xml"))));
        Assert.Equal(0, Module1.IsEmptyFile(Module1.ManagedStringToFmString("")));
        Assert.Equal(0, Module1.IsEmptyFile(null));
    }

    [Fact]
    public void StartUpSetsUpExitListsAndDomainUnloadTearsDownOnce()
    {
        Assert.Equal(1, Module1.Initialized);
        Assert.True(Module1.IsLockCreated());
        // After load, the module exit list is allocated but holds no entries (its end equals its
        // begin), and its recorded size is 32.
        Assert.True(Module1.__onexitbegin_m != null && Module1.__onexitend_m == Module1.__onexitbegin_m && Module1.__exit_list_size_m == 32);
        Assert.True(Module1.__onexitbegin_app_domain != null && Module1.__onexitend_app_domain == Module1.__onexitbegin_app_domain);

        // Calling the unload handler directly runs and frees both exit lists and releases the
        // lock.
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.True(Module1.__onexitbegin_m == null && Module1.__onexitbegin_app_domain == null);
        Assert.False(Module1.IsLockCreated());
        Assert.False(Module1.defaultDomainInitialized);

        // A second unload must leave both counts at zero rather than going below it.
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(0, Module1.initializedDomainCount);
        Assert.Equal(0, Module1.lockRefCount);
    }
}
