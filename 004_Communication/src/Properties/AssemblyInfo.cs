using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Communication.Tests")]
