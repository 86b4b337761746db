using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ExplorateurPlus;
using Xunit;

public class L10nTests
{
    [Fact]
    public void EnglishComesFromTheShippedTableAndFrenchStaysTheKey()
    {
        string former = L10n.Language;
        try
        {
            L10n.Language = "en";
            Assert.Equal("Cancel", L10n.T("Annuler"));
            Assert.Equal("Recycle Bin", L10n.T("Corbeille"));
            // "\n" in the table stands for a line break, on both sides.
            Assert.Equal("Cancel the current copy and close the explorer?\nFiles already copied will be kept.",
                L10n.T("Annuler la copie en cours et fermer l’explorateur ?\nLes fichiers déjà copiés seront conservés."));
            // A text the table lacks stays as it is.
            Assert.Equal("Texte sans traduction", L10n.T("Texte sans traduction"));
            // The format is translated first, then filled with the English culture.
            Assert.Equal("1 of 2.5", L10n.F("{0} sur {1}", 1, 2.5));

            // Any language other than "en" shows the French key, formatted the French way.
            L10n.Language = "de";
            Assert.Equal("Corbeille", L10n.T("Corbeille"));
            Assert.Equal("1 sur 2,5", L10n.F("{0} sur {1}", 1, 2.5));
            // A French count text is written in the singular and takes the plural from two on.
            Assert.Equal("3 chemins de fichier copiés.", L10n.FormatPlural("{0} chemin de fichier copié.", 3));
            Assert.Equal("1 fichier copié.", L10n.FormatPlural("{0} fichier copié.", 1));
        }
        finally { L10n.Language = former; }
    }

    [Fact]
    public void TableReadingSkipsCommentsAndBadLinesAndKeepsTheFirstFrenchForAnEnglishText()
    {
        var en = new Dictionary<string, string>();
        var fr = new Dictionary<string, string>();
        L10n.Read(new StringReader("# comment\tignored\nsans tabulation\n\tclé vide\nRétablir\tRedo\nRétablir la saisie\tRedo\nDeux\\nlignes\tTwo\\nlines\n"), en, fr);
        Assert.Equal(3, en.Count);
        Assert.Equal("Redo", en["Rétablir la saisie"]);
        Assert.Equal("Two\nlines", en["Deux\nlignes"]);
        Assert.Equal("Rétablir", fr["Redo"]);
        Assert.False(en.ContainsKey("# comment"));
    }
}

public class InteractiveInstanceTests
{
    [Fact]
    public void ASecondInstanceTakesTheNextFreeNumberAndAFreedNumberIsTakenAgain()
    {
        using (var opened = new ManualResetEventSlim())
        using (var release = new ManualResetEventSlim())
        {
            int first = 0, second = 0, third = 0;
            var owner = new Thread(() => InteractiveInstance.Run((activation, number) => { first = number; opened.Set(); release.Wait(); }));
            owner.Start();
            Assert.True(opened.Wait(10000));
            var other = new Thread(() => InteractiveInstance.Run((activation, number) => second = number));
            other.Start();
            Assert.True(other.Join(10000));
            release.Set();
            Assert.True(owner.Join(10000));
            var again = new Thread(() => InteractiveInstance.Run((activation, number) => third = number));
            again.Start();
            Assert.True(again.Join(10000));
            Assert.Equal(1, first);
            Assert.Equal(2, second);
            Assert.Equal(1, third);
        }
    }
}
