/*
 * Entry point. It allows only one running copy through a named mutex, reads MegaServ.config into
 * AppData database entries and their task lists, then calls app.Run repeatedly until it returns
 * false.
 */
using MegaKit;
using System;
using System.IO;
using System.Xml;
using System.Reflection;

using System.Data.SqlClient;
using System.Threading;

namespace MegaServ
{
    class Program
    {
        static private bool mutexWasCreated;
        static private String MutexName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// Created and owned during type initialization, before Main runs. It is named after the
        /// executable's file name, so a second copy of the same exe sees mutexWasCreated as false.
        /// </summary>
        static private Mutex mutexObj = new Mutex(true, MutexName, out mutexWasCreated);

        static void Main(string[] args)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // A second copy prints a message, waits 3 seconds so the message can be read, and
            // exits.
            if (!mutexWasCreated)
            {
                System.Console.WriteLine("Приложение уже было запущено.");
                Thread.Sleep(3000);
                return;
            }
            AppData.Logout("Запуск MegaServ Сборка: "+AppData.MegaServVersion);

            AppData app = new AppData();
            AppData.App = app;

            XmlDocument xmldoc = new XmlDocument();
            String path = System.AppDomain.CurrentDomain.BaseDirectory;
            // Strips the build output folder so that, when started from bin\Debug or bin\Release,
            // the config is looked up in the project folder.
            path = path.Replace("bin\\Debug\\", "");
            path = path.Replace("bin\\Release\\", "");
            app.Path = path;

            try
            {
                xmldoc.Load(path + "MegaServ.config");
            }
            catch (Exception ex)
            {
                // A load failure is only logged. The empty document then yields no db entries.
                AppData.Logout(ex.Message);
            }

            foreach (XmlNode node in xmldoc.GetElementsByTagName("db"))
            {
                AppDataBase adb = new AppDataBase();
                app.adb.Add(adb);

                foreach (XmlNode node_db in node.ChildNodes)
                {
                    // The name check stands apart from the else-if chain that follows. Element
                    // names are matched case-insensitively, but the task element name is matched
                    // exactly.
                    if (node_db.Name.ToLower() == "name") adb.Name = node_db.InnerText;
                    if (node_db.Name.ToLower() == "marcformat")
                    {
                        // Only the exact text "rusmarc" sets MarcFormat; any other value leaves it
                        // unchanged.
                        if (node_db.InnerText == "rusmarc") adb.MarcFormat = "rusmarc";
                    }
                    else if (node_db.Name.ToLower() == "connection") adb.ConnectionString = node_db.InnerText;
                    else if (node_db.Name.ToLower() == "tasks")
                    {
                        foreach (XmlNode node_tasks in node_db.ChildNodes)
                        {
                            if (node_tasks.Name == "task")
                            {
                                ServTask task = new ServTask();
                                // The task's name is the element's text. The optional attributes
                                // idx and option fill Id and Option.
                                task.Name = node_tasks.InnerText;

                                XmlAttributeCollection aca = node_tasks.Attributes;
                                XmlAttribute xa = (XmlAttribute)aca.GetNamedItem("idx");
                                if (xa != null) task.Id = xa.InnerText;

                                xa = (XmlAttribute)aca.GetNamedItem("option");
                                if (xa != null) task.Option = xa.InnerText;

                                adb.aTask.Add(task);

                            }

                        }
                    }

                }

            }

            while (app.Run());

            // Releases the mutex handle once Run stops returning true.
            mutexObj.Close();

        }






    }
}
