/*
 * Starts the engine's web host with localized texts, dynamic API controllers, SignalR and two
 * hosted background workers; a request naming neither supported culture gets zh-CN.
 */
using Engine.Application.Taskmgr;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddLocalization(o => o.ResourcesPath = "Resources");
builder.Services.AddControllers().AddDynamicApiControllers();
builder.Services.AddSignalR();
builder.Services.AddHostedService<TaskWork>();
builder.Services.AddHostedService<TranslationWork>();

var app = builder.Build();
// 每个请求按 Accept-Language 选择语言
string[] cultures = ["zh-CN", "en"];
app.UseRequestLocalization(o => o.SetDefaultCulture(cultures[0]).AddSupportedCultures(cultures).AddSupportedUICultures(cultures));
app.UseFurion();
app.MapControllers();
app.Run();
