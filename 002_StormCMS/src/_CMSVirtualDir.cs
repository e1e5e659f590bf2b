/*
 * Exposes a physical folder as an ASP.NET virtual directory. The constructor walks the whole tree
 * at once, building a CMSVirtualDir for each subfolder recursively and a CMSVirtualFile for each
 * file. Children, Directories and Files then return these prebuilt lists. Each file opens its
 * physical path on demand.
 */
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Web.Caching;
using System.Web.Compilation;
using System.Web.Hosting;
using PM10_StormCMS;
using PM11_Utils;

namespace StormCMS
{
    public class CMSVirtualDir : VirtualDirectory
    {
        DirectoryInfo dirInfo;
        ArrayList children = new ArrayList();
        ArrayList directories = new ArrayList();
        ArrayList files = new ArrayList();


        public CMSVirtualDir(string virtualPath, string dirName)
            : base(virtualPath)
        {
            // A missing folder throws DirectoryNotFoundException; xStormCMSVirtualPathProvider
            // checks Directory.Exists before constructing one.
            if (!Directory.Exists(dirName))
            {
                throw new DirectoryNotFoundException("Directory not found for virtual path: " + virtualPath +" : " + dirName);
            }
            dirInfo = new DirectoryInfo(dirName);

            foreach (DirectoryInfo di in dirInfo.GetDirectories())
            {

                var dir = new CMSVirtualDir(Path.Combine(virtualPath, di.Name), Path.Combine(dirName, di.Name));
                directories.Add(dir);
                // Children lists all folders before all files.
                children.Add(dir);
            }

            foreach (FileInfo fi in dirInfo.GetFiles())
            {
                var file=new CMSVirtualFile(Path.Combine(virtualPath, fi.Name),Path.Combine(dirName,fi.Name));
                files.Add(file);
                children.Add(file);
            }
        }

 
        public override IEnumerable Children
        {
            get { return children; }
        }

        public override IEnumerable Directories
        {
            get { return directories; }
        }

        public override IEnumerable Files
        {
            get { return files; }
        }
    }

    public class CMSVirtualFile : VirtualFile
    {
        string fileName;
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        public CMSVirtualFile(string virtualPath, string fileName) : base(virtualPath)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("File not found for virtual path: " + virtualPath, fileName);
            }
            this.fileName = fileName;
        }

        /// <summary>
        /// Each call opens a new read-only stream that the caller must dispose. The file's
        /// existence is checked only at construction, so a later deletion surfaces here as an IO
        /// exception.
        /// </summary>
        public override Stream Open()
        {
            return File.OpenRead(fileName);
        }
    }
}
