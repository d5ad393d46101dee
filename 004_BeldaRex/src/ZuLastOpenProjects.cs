using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace BeldaRex
{
    /// <summary>
    /// The recently opened projects, newest first, kept between runs as a JSON list of project
    /// files beside the interface settings. Each project is listed once; its summary is read
    /// with Zu3DProject.GetProjectSummaryFromProjectFile.
    /// </summary>
    public static class ZuLastOpenProjects
    {
        private static String Filename
        {
            get
            {
                string aStr = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrideNix", "LastOpenProjects.json");
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(aStr)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(aStr));
                }
                return (aStr);
            }
        }

        public static void AddProjectDetails(Zu3DProject proj)
        {
            AddProjectFile(proj.FullProjectPathandFilename);
        }

        /// <summary>
        /// A missing or broken list starts afresh; the file is moved to the top of the list.
        /// </summary>
        internal static void AddProjectFile(string projectFile)
        {
            List<string> projects = null;
            JsonSerializer json = new JsonSerializer();
            try
            {
                if (File.Exists(Filename))
                {
                    using (StreamReader sr = File.OpenText(Filename))
                    {
                        projects = (List<string>)json.Deserialize(sr, typeof(List<string>));
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.LogError(e, "Load last open projects");
            }
            if (projects == null)
                projects = new List<string>();

            projects.RemoveAll(p => String.Equals(p, projectFile, StringComparison.OrdinalIgnoreCase));
            projects.Insert(0, projectFile);

            using (StreamWriter sw = File.CreateText(Filename))
            {
                json.Serialize(sw, projects);
            }
        }
    }
}
