// The start: hands the plug-in's assembly to the stand-in game and runs it as host or client.
// dotnet run --project example -- host|client [--port N] [--latency S] [--fire Name,Name,...] [--vanilla] [--draw]
return RoR2.Game.Run(args, typeof(ClientPredictedProjectiles.Plugin).Assembly);
