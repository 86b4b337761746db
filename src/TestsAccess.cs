// The test project (tests/ExplorateurPlus.Tests) reaches the program's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ExplorateurPlus.Tests")]
