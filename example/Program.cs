using Example;

// Boots the plug-in as BepInEx would; its log goes to the console.
GameHost.Boot();
