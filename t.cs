class P { static void Main() { var i = new AMS.Profile.Ini("/tmp/t/Bin/..\\config\\cfwin.ini"); System.Console.WriteLine(i.Name + " " + i.GetValue("A","b")); } }
