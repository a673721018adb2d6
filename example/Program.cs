// The start: builds the stand-in world, loads the plug-in, then runs each line typed on standard
// input in the game console, where the plug-in's commands answer.
Host.Start();
string line;
while ((line = System.Console.ReadLine()) != null)
    Host.Run(line);
