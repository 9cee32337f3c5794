/*
 * Tests save a small project folder with ProjectArchiver.Compress into the archive file at
 * ProjectArchiver.ProjectFolder, then open it with Extract into a separate "opened" folder. SetUp
 * gives each test a new IoC container with the Progress service and a temporary root. Under that
 * root it writes a project folder holding a project file, one measurement's total and logging
 * files, and a cache file. TearDown deletes the whole root. The tests check that the files come
 * back, that a password-protected archive opens only with its password, and that a damaged archive
 * is not reported as opened.
 */
using System.Collections.Specialized;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Tests;
using MvvmCross;
using MvvmCross.IoC;
using NUnit.Framework;
using Archiver = DORRIBEX.Shared.WPF.Models.ProjectArchiver;

namespace DORRIBEX.Shared.WPF.Tests;

/// <summary>
/// The archive step of opening and saving a project: SaveAndLoadSLM saves a project folder with
/// ProjectArchiver.Compress into the project file (ProjectArchiver.ProjectFolder), and opening
/// extracts it with ProjectArchiver.Extract, through the 7z program beside 011's assembly.
/// </summary>
public class ProjectArchiverTests
{
    private string _root;
    private string _project;

    [SetUp]
    public void SetUp()
    {
        // Replaces the container each test, so registrations from an earlier test do not carry
        // over.
        Mvx.IoCProvider = new MvxIoCProvider();
        Mvx.IoCProvider.RegisterSingleton<IProgressService>(new Progress());
        _root = Directory.CreateTempSubdirectory("archiver-").FullName;
        _project = Path.Combine(_root, "project");
        Write("Project.xml", "<Project Name=\"Hall\" />");
        Write(Path.Combine("Measurements", "M1", "M1_total.pfl"), "total");
        Write(Path.Combine("Measurements", "M1", "M1_logging.pfl"), "logged values");
        Write(Path.Combine("cache", "preview.png"), "preview");
        // ProjectFolder is static, so each SetUp must point it at this test's root. The archive
        // Hall.np sits beside the project folder, not inside it.
        Archiver.ProjectFolder = Path.Combine(_root, "Hall.np");
    }

    [TearDown]
    public void TearDown() => Directory.Delete(_root, true);

    private void Write(string name, string text)
    {
        var path = Path.Combine(_project, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Reads a file back from the extraction target, which every test here names "opened" under the
    /// root.
    /// </summary>
    private string Opened(string name) => File.ReadAllText(Path.Combine(_root, "opened", name));

    [Test]
    public void ProjectSavedAndOpenedAgainHasItsFilesAndLoggedRecordings()
    {
        Assert.That(new Archiver().Compress(_project), Is.True);

        var opened = Path.Combine(_root, "opened");
        Assert.That(new Archiver().Extract(opened), Is.EqualTo(Archiver.ArchiveResult.Ok));
        Assert.That(Opened("Project.xml"), Is.EqualTo("<Project Name=\"Hall\" />"));
        Assert.That(Opened(Path.Combine("Measurements", "M1", "M1_total.pfl")), Is.EqualTo("total"));
        Assert.That(Opened(Path.Combine("Measurements", "M1", "M1_logging.pfl")), Is.EqualTo("logged values"));
        // The cache folder written in SetUp must not come back after extraction. No
        // CompressedRecordings.7z may be left in the opened folder or the project folder.
        Assert.That(Directory.Exists(Path.Combine(opened, "cache")), Is.False);
        Assert.That(File.Exists(Path.Combine(opened, "CompressedRecordings.7z")), Is.False);
        Assert.That(File.Exists(Path.Combine(_project, "CompressedRecordings.7z")), Is.False);
    }

    [Test]
    public void ProjectSavedWithPasswordOpensOnlyWithThatPassword()
    {
        // The password holds a space and a double quote, so this checks that they reach the 7z
        // program intact.
        Assert.That(new Archiver().Compress(_project, "se cret\"1"), Is.True);

        var opened = Path.Combine(_root, "opened");
        // Both a missing and a wrong password give PasswordNeeded, not a separate error.
        Assert.That(new Archiver().Extract(opened), Is.EqualTo(Archiver.ArchiveResult.PasswordNeeded));
        Assert.That(new Archiver().Extract(opened, "wrong"), Is.EqualTo(Archiver.ArchiveResult.PasswordNeeded));
        Assert.That(new Archiver().Extract(opened, "se cret\"1"), Is.EqualTo(Archiver.ArchiveResult.Ok));
        Assert.That(Opened("Project.xml"), Is.EqualTo("<Project Name=\"Hall\" />"));
        Assert.That(Opened(Path.Combine("Measurements", "M1", "M1_logging.pfl")), Is.EqualTo("logged values"));
    }

    [Test]
    public void RecentProjectWhosePathHoldsACommaIsReadBackWhole()
    {
        // ProjectService stores its recent list as a StringCollection in the settings store.
        var settings = new Cheesebaron.MvxPlugins.Settings.Settings();
        // The path holds a comma. The assertion checks that it comes back as one entry and is not
        // split.
        var recent = new StringCollection { @"C:\Projects\Hall, east\Hall.ba" };
        settings.AddOrUpdateValue("RecentProjects", recent);
        Assert.That(settings.GetValue<StringCollection>("RecentProjects"), Is.EqualTo(recent));
    }

    [Test]
    public void DamagedProjectFileIsNotReportedAsOpened()
    {
        // Overwrites the archive with plain text, so ExtractWithPassword gets a file that is not a
        // valid archive and must return false.
        File.WriteAllText(Archiver.ProjectFolder, "damaged project file");

        var opened = Path.Combine(_root, "opened");
        Assert.That(new Archiver().ExtractWithPassword(null, opened, "Hall.np"), Is.False);
    }
}
