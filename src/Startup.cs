/*
 * Sets up the web application. The constructor makes sure the SQLite database exists.
 * ConfigureServices registers MVC, cookie authentication, the database context, the configuration
 * objects, the DICOM client and a hosted background service. Configure then builds the request
 * pipeline.
 */
using System;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SmartReferPACS.Models;
using SmartReferPACS.Services;

namespace SmartReferPACS
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;

            using (var context = new SQLiteDbContext())
            {
                // EnsureCreated creates the database and its tables only when no database exists;
                // an existing database is not changed to match the model.
                context.Database.EnsureCreated();
            }
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.Configure<CookiePolicyOptions>(options =>
            {
                options.MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.Strict;
            });
            // Starts and stops together with the host.
            services.AddHostedService<TimedHostedService>();
            // Scoped, so each request gets a fresh MyConfig that reads both files again.
            services.AddScoped<MyConfig>();
            // Singleton, so ConPACS reads its config files once, when it is first resolved; later
            // edits to those files are not seen until restart.
            services.AddSingleton<ConPACS>();
            services.AddEntityFrameworkSqlite().AddDbContext<SQLiteDbContext>();

            services.AddControllersWithViews()
                .AddRazorRuntimeCompilation();

            services.Configure<RequestLocalizationOptions>(options =>
            {
                options.DefaultRequestCulture = new RequestCulture("en-US");
            });

            services.AddControllersWithViews();
            services.AddAuthentication("Cookies").AddCookie();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
            }

            app.UseStaticFiles();

            // Rewrites the client address and scheme from X-Forwarded-For and X-Forwarded-Proto
            // for the middleware that follows it.
            app.UseForwardedHeaders(new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
            });

            app.UseRouting();

            // Must stay after UseRouting and before UseEndpoints, so that the authorization rules
            // of the selected endpoint apply.
            app.UseAuthentication();
            app.UseAuthorization();          

            app.UseRequestLocalization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller=Home}/{action=Index}/{id?}");
            });
        }
    }
}
