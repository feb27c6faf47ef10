/*
 * Stand-in for the maker's catalog server: serves the files of one folder (the catalog and the
 * builds it points to) over HTTP on 127.0.0.1.
 * dotnet run --project stubs/CatalogServer -- <folder> [port]   (no port: a free one)
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

public static class CatalogServer
{
    public static async Task Main(string[] args)
    {
        await using WebApplication app = await Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {app.Urls.First()}/ ; Ctrl+C stops");
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Starts serving the folder; the bound address is the first of the result's Urls.
    /// </summary>
    public static async Task<WebApplication> Start(string folder, int port = 0)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        WebApplication app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
        });
        await app.StartAsync();
        return app;
    }
}
