// The library's example: it will create a small PST, scan it with the recovery engine and export it.
// The engine is not in the build yet (see README), so for now it only says so.
Console.WriteLine("The recovery engine is not yet in the build.");
