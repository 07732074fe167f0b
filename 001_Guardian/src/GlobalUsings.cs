// The WPF SDK leaves these two out of the implicit usings.
global using System.Net.Http;
global using System.IO;
