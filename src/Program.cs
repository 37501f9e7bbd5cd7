/*
 * Configures and starts the MVC web app: it registers controllers with views and a scoped
 * ICallApi, sets up request localization with zh-TW as the default culture and en-US as the
 * alternative, and adds cookie sign-in plus an AdminOnly policy that requires the Admin role. It
 * then builds the request pipeline and maps the default controller route.
 */
using backstage.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllersWithViews();
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ICallApi, CallApi>();

// 語系：預設繁體中文，可切換英文（Home/ChangeLanguage 寫入的 cookie）
builder.Services.AddLocalization(options => options.ResourcesPath = "Resources");
builder.Services.Configure<RequestLocalizationOptions>(options =>
{
    var cultures = new[] { new CultureInfo("zh-TW"), new CultureInfo("en-US") };
    options.DefaultRequestCulture = new RequestCulture("zh-TW");
    options.SupportedCultures = cultures;
    options.SupportedUICultures = cultures;
});

builder.Services.AddAuthentication("Cookies").AddCookie("Cookies", options =>
{
    options.Cookie.Name = "backstage";
    options.LoginPath = "/User/Login";
    options.AccessDeniedPath = "/Home/AccessDenied";
});
builder.Services.AddAuthorization(options =>
    options.AddPolicy("AdminOnly", policy => policy.RequireRole("Admin")));

var app = builder.Build();

app.UseExceptionHandler("/Home/Error");
app.UseStaticFiles();
app.UseRequestLocalization();
app.UseRouting();
// Authentication must run before authorization, so that the AdminOnly role check sees the user
// restored from the backstage cookie.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();
