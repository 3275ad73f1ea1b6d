/*
 * Hosts the API controllers and copies configuration DataDir into Manager before serving.
 */
using DataManager;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();

var app = builder.Build();
Manager.DataDir = app.Configuration["DataDir"];
app.MapControllers();
app.Run();
