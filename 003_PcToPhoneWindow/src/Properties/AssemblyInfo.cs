using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ZalreFen.Tests")]
