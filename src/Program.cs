/*
 * Loads the JSON settings, starts a DICOM storage listener on the configured port, then builds and
 * runs the ASP.NET Core web host, which blocks until shutdown.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SmartReferPACS.Services;
using X_Ray_Digital_Transfer.Services;

namespace SmartReferPACS
{
    public class Program
    {
        public static void Main(string[] args)
        {
            MyConfig config = new MyConfig();
            // If this_config.cnf is missing, StoreScp is null and this line throws a
            // NullReferenceException before the host is built.
            StoreSCP _StoreSCP = new StoreSCP(config.StoreScp.IPaddress, config.StoreScp.Port, config.StoreScp.AeTitle);
            IHost host = CreateHostBuilder(args).Build();            
            host.Run();            
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                });
    }
}
