using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("League.Tests")]
