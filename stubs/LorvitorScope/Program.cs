// Stand-in for the LorvitorScope client: it only reports that it started and from which folder.
Console.WriteLine("LorvitorScope stand-in started from " + AppContext.BaseDirectory);
