// Stand-in for the game: lets the loader stand-in (the start) drive the engine's frame, scene and input state.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MelonLoader")]
