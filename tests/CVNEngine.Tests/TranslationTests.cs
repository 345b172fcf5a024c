/*
 * Builds a one-script project in a temporary folder and checks translation.
 * TranslationTemplate.Generate writes a dialogue file and a strings file under tl/french and
 * reports what it added, and a second run adds nothing. Once entries are filled in and
 * Translation.Language is set, a new runtime says the translated line and choice, and it falls
 * back to the original text for anything left untranslated.
 */
using CVNEngine.Project;
using CVNEngine.Runtime;
using CVNEngine.Script;

namespace CVNEngine.Tests;

/// <summary>Translation.Language and Translation.Program are process-wide, so these run alone.</summary>
[CollectionDefinition("Translation", DisableParallelization = true)]
public sealed class TranslationCollection;

[Collection("Translation")]
public sealed class TranslationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cvn-tl-").FullName;

    public TranslationTests()
    {
        // The smallest project that loads: a title and an Id.
        File.WriteAllText(Path.Combine(_root, "game.yaml"), "title: Tl Test\nid: tltest\n");
        Directory.CreateDirectory(Path.Combine(_root, "scripts"));
        // One say line with escaped quotes, then a menu with two choices.
        File.WriteAllText(Path.Combine(_root, "scripts", "start.vns"), """
            define e = Character("Eileen")

            label start:
                e "She said \"hi\"."
                menu:
                    "Go left":
                        "You went left."
                    "Go right":
                        pass
                return
            """);
    }

    public void Dispose()
    {
        Translation.Language = null;
        Directory.Delete(_root, true);
    }

    private GameProject Load()
    {
        var project = GameProject.Load(_root);
        Assert.True(project.Ok, string.Join("\n", project.Errors.Select(e => e.Message)));
        return project;
    }

    [Fact]
    public void Generate_WritesEachLineAndString_AndASecondRunAddsNothing()
    {
        // Each added entry gives a File and the Count it wrote there.
        var added = TranslationTemplate.Generate(Load(), "french");

        Assert.Equal(["tl/french/start.vns", "tl/french/strings.vns"], added.Select(a => a.File));
        // Two entries in start.vns: Eileen's line and "You went left.".
        Assert.Equal(2, added[0].Count);
        var dialogue = File.ReadAllText(Path.Combine(_root, "tl", "french", "start.vns"));
        Assert.Contains("translate french start_", dialogue);
        // The escaped quotes survive into the generated entry.
        Assert.Contains("    e \"She said \\\"hi\\\".\"\n", dialogue);
        var strings = File.ReadAllText(Path.Combine(_root, "tl", "french", "strings.vns"));
        foreach (var text in new[] { "Go left", "Go right", "Eileen", "Yes" })
            Assert.Contains($"old \"{text}\"\n    new \"{text}\"", strings);

        // the written files compile with the story, and then nothing is missing
        Assert.Empty(TranslationTemplate.Generate(Load(), "french"));
    }

    [Fact]
    public void AFilledInEntry_IsWhatTheRuntimeSaysInThatLanguage()
    {
        TranslationTemplate.Generate(Load(), "french");
        var file = Path.Combine(_root, "tl", "french", "start.vns");
        // the line under the commented original is the one to rewrite
        File.WriteAllText(file, File.ReadAllText(file).Replace("\n    e \"She said \\\"hi\\\".\"", "\n    e \"Elle a dit salut.\""));
        var strings = Path.Combine(_root, "tl", "french", "strings.vns");
        // Only "Go left" gets a translation, so "Go right" is expected to fall back to its
        // original text.
        File.WriteAllText(strings, File.ReadAllText(strings).Replace("new \"Go left\"", "new \"À gauche\""));

        var project = Load();
        // The language is set before CreateRuntime, and that runtime then speaks French.
        Translation.Language = "french";
        var runtime = project.CreateRuntime(null);
        Assert.Equal("Elle a dit salut.", Assert.IsType<SayEvent>(runtime.Start()).Text);
        var menu = Assert.IsType<MenuEvent>(runtime.Continue());
        Assert.Equal(["À gauche", "Go right"], menu.Choices.Select(c => c.Text));

        Translation.Language = null;
        // With the language cleared, a new runtime from the same project says the original line.
        Assert.Equal("She said \"hi\".", Assert.IsType<SayEvent>(project.CreateRuntime(null).Start()).Text);
    }
}
