// The loader finds the mod class and its game through these. The mod names no developer of the game.
[assembly: MelonLoader.MelonInfo(typeof(JalsaVel.MainMod), "JalsaVel", "5.0.30", "Galrinia")]
[assembly: MelonLoader.MelonGame(null, "Fairground Online")]
