// Does the host's part at startup and no more: the game's stand-in loads the mech-suit replacement
// and the mod (assemblies, Defs, startup constructors), printing the log as it goes.
Verse.PlayDataLoader.LoadAllPlayData("MechSuits", "GundamIBO");
