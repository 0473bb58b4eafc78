// Starts the stand-in for the BountyTrainer server (BountyServer.cs).
BountyTrainer.Stubs.BountyServer.Build(args).Run();
