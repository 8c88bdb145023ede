using System;
using System.IO;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;
using log4net;
using File = System.IO.File;

namespace zip
{
  /// <summary>
  /// This class implements zip and unzip functionality
  /// Sharing code is used for zip library ICSharpCode.SharpZipLib
  /// ICSharpCode.SharpZipLib allows zipping and unzipping files and directories
  /// </summary>
  public class ZipFile
  {
    static public void zipDirectory(string directory, string zipFile, string password)
    {
      string[] files = getFilesRecursively(directory);
           
      // Entries are named relative to directory, so unzip places them below its target.
      string[] names = new string[files.Length];
      for (int i = 0; i < files.Length; i++)
      {
        names[i] = files[i].Substring(directory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      }
      zip(files, names, zipFile, password);   
    }
	
    /// <summary>
    /// Zips files, with password
    /// Throws Exception if zipping fails
    /// </summary>
    static public void zip(string[] filePlaces, string[] filePathes, string zipFile, string password)
    {
      // Delete zip file if it exists
      if (File.Exists(zipFile))
      {
        disableReadOnly(zipFile);
        File.Delete(zipFile);
      }
      // Create directory if it does not exist
      string directoryName = Path.GetDirectoryName(zipFile);
      if (Directory.Exists(directoryName))
      {
        disableReadOnly(directoryName);
      }
      else
      {
        Directory.CreateDirectory(directoryName);
      }

      // The check comes after the old archive is deleted, so a length mismatch still removes an
      // existing zipFile.
      if (filePlaces.Length != filePathes.Length)
      {
        throw new Exception("zip(): filePlaces and filePathes must have the same length");
      }
     
      // zip files
      try {
        Crc32 crc32 = new Crc32();

        using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipFile)))
        {
          zipStream.Password = password;

          zipStream.SetLevel(6); // 0 - store only to 9 - means best compression

          for (int i = 0; i < filePlaces.Length; i++)
          {
            // Paths that are not existing files are skipped silently, so the archive can be smaller
            // than the input list.
            if (File.Exists(filePlaces[i]))
            {
              FileStream fs = File.OpenRead(filePlaces[i]);

              // The whole file is loaded into memory, and a single Read is taken as filling the
              // buffer; Size and Crc are set ahead from this buffer.
              byte[] buffer = new byte[fs.Length];
              fs.Read(buffer, 0, buffer.Length);

              ZipEntry entry = new ZipEntry(filePathes[i]);

              // Entries get the time of zipping, not the source file's modification time.
              entry.DateTime = DateTime.Now;
              entry.Size = fs.Length;
              fs.Close();

              crc32.Reset();
              crc32.Update(buffer);

              entry.Crc  = crc32.Value;

              zipStream.PutNextEntry(entry);

              zipStream.Write(buffer, 0, buffer.Length);	
            }
          }	

          // Finish writes the central directory; without it the archive cannot be read.
          zipStream.Finish();
          zipStream.Close();
        }
      }
      catch (Exception e)
      {
        // Any failure is wrapped; the output stream is closed, but a partial zipFile can be left
        // behind.
        throw new Exception("zip(): Exception!", e);
      }
    }
   

    /// <summary>
    /// Unzip given zip file
    /// All file entries in directory and subdirectories are unzipped, no filter used
    /// Throws Exception if unzip fails
    /// </summary>
    static public void  unzip(string zipFile, string directory, string password)
    {
      unzip(zipFile,directory, password, "*", "*.*");
    }
	
    /// <summary>
    /// Unzip zip file
    /// File entries are read from zip file and unzipped to disk
    /// File entry is unzipped only if directoryName and fileName match defined filters
    /// Wildcards may be used, single * and *.* for directoryFilter and fileFilter only
    /// Throws Exception if unzip fails
    /// </summary>
    static public void  unzip(string zipFile, string directory, string password, string directoryFilter, string fileFilter)
    {
      if (!File.Exists(zipFile))
      {
        throw new Exception(string.Format("unzip(): File {0} does not exist", zipFile));
      }
	  
      // Create directory if it does not exist
      if (Directory.Exists(directory))
      {
        disableReadOnly(directory);
      }
      else
      {
        Directory.CreateDirectory(directory);
      }

      string oldDirectory = Environment.CurrentDirectory;

      ZipInputStream zipStream = new ZipInputStream(File.OpenRead(zipFile));
      zipStream.Password = password;

      try
      {
        // Extraction runs with the target as the current directory; both the normal path and the
        // catch block restore oldDirectory, because the current directory is process-wide.
        Environment.CurrentDirectory = directory;

        ZipEntry entry;
        int i = 0;
        while ((entry = zipStream.GetNextEntry()) != null) {
					
          string directoryName = Path.GetDirectoryName(entry.Name);
          string fileName      = Path.GetFileName(entry.Name);

          // Check if filters match
          bool matchFilters = checkFilter(entry.Name, directoryFilter, fileFilter);
          // A directory entry holds no data to write; its files come as entries of their own.
          if (matchFilters && entry.IsFile)
          {
            // Entries are only written through getTargetPath, so every file lands below the target
            // directory or the whole unzip throws.
            string targetPath = getTargetPath(Environment.CurrentDirectory, entry.Name);

            // create directory
            if (directoryName != "")
            {
              Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            }

            using (FileStream streamWriter = File.Create(targetPath))
            {
              int size = 2048;
              byte[] data = new byte[2048];
              int j = 0;
              while (true) 
              {
                // Reads the current entry's decompressed bytes; Read returns 0 at the end of that
                // entry, not at the end of the archive.
                size = zipStream.Read(data, 0, data.Length);
                // read from zip is 0 => end of file
                if (size <= 0)
                {
                  break;
                }
                streamWriter.Write(data, 0, size);
                j++;
                // The cap allows 1000 reads of 2048 bytes beyond the entry's own size (about 2 MB
                // when the size is unknown); past it the unzip aborts.
                if (j > 1000 + entry.Size / data.Length)
                {
                  throw new Exception("Timeout in unzip");
                }
              } 

              streamWriter.Close();
            }
          }

          i++;
          // Stops after 1001 entries, counted whether or not they matched the filters.
          if (i > 1000)
          {
            throw new Exception("Timeout in unzip");
          }
        }        

        zipStream.Close();

        Environment.CurrentDirectory = oldDirectory ;
      }
      catch (Exception e)
      {
        Environment.CurrentDirectory = oldDirectory ;

        zipStream.Close();

        throw new Exception("unzip(): Exception!", e);
      }
    }    
  
    /// <summary>
    /// Returns true if pathName matches directoryFilter and fileFilter
    /// DirectoryFilter and filter may contain * and *.* wildcards
    /// </summary>
    private static bool checkFilter(string pathName, string directoryFilter, string fileFilter)
    {
      if (pathName == string.Empty)
      {
        return false;
      }

      // all ok if directoryFilter and fileFilter are both wildcards
      if (directoryFilter == "*"&&fileFilter =="*.*")
      {
        return true;
      }

      // Matching is case-insensitive because all three strings are lowered first.
      pathName        = pathName.ToLower();
      directoryFilter = directoryFilter.ToLower();
      fileFilter      = fileFilter.ToLower();

      string directoryName = Path.GetDirectoryName(pathName);
      string fileName      = Path.GetFileName(pathName);
      string extension     = Path.GetExtension(fileName);
      string withoutExt    = Path.GetFileNameWithoutExtension(fileName);

      int starIndex = directoryFilter.IndexOf('*');
      if (starIndex == -1) // no star in directoryFilter?
      {
        if (directoryName != directoryFilter)
        {
          return false;
        }
      }
      else
      {
        // Only a single trailing star is supported, e.g. "maps\*"; a star anywhere else throws
        // instead of returning false.
        if (starIndex != (directoryFilter.Length-1))
        {
          throw new Exception(string.Format("checkFilter(): * in directoryFilter {0} not at end", directoryFilter));
        }
        directoryFilter = directoryFilter.Substring(0, starIndex); // remove star

        // remove backslash before star if not the only character
        starIndex = directoryFilter.LastIndexOf('\\');
        // "maps\*" becomes "maps" and matches "maps" and the directories below it, not a sibling
        // such as "mapsold"; "maps*" matches both, and "*" alone matches every directory.
        if (starIndex != -1 && starIndex == (directoryFilter.Length-1))
        {
          directoryFilter = directoryFilter.Substring(0, directoryFilter.Length-1); 
          if (directoryName != directoryFilter && directoryName.IndexOf(directoryFilter + Path.DirectorySeparatorChar) != 0)
          {
            return false;
          }
        }

        // With no star the directory must match exactly; a root entry has directory "" and matches
        // only an empty filter.
        if (directoryName.IndexOf(directoryFilter) != 0)
        {
          return false;
        }
      }

      string fileFilterExt  = Path.GetExtension(fileFilter);
      string fileFilterName = Path.GetFileNameWithoutExtension(fileFilter);
      // For "*.*" both parts are wildcards; for "*.shp" only the extension is compared, e.g.
      // "a\b.shp" matches.
      if (fileFilterExt != ".*")
      {
        if (extension != fileFilterExt)
        {
          return false;
        }
      }
      if (fileFilterName != "*")
      {
        if (withoutExt != fileFilterName)
        {
          return false;
        }
      }
      
      return true;
    }

    /// <summary>
    /// Returns the full path of entryName below baseDirectory
    /// Throws Exception if the entry would be placed outside baseDirectory
    /// </summary>
    private static string getTargetPath(string baseDirectory, string entryName)
    {
      string basePath = Path.GetFullPath(baseDirectory);
      // The trailing separator keeps a sibling such as "C:\data2" from passing the prefix check
      // against "C:\data".
      if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        basePath += Path.DirectorySeparatorChar;
      }

      // Combining then resolving with GetFullPath collapses ".." segments, so an entry like "..\x"
      // resolves outside basePath and fails the prefix check; the check is ignore-case because
      // Windows paths are case-insensitive.
      string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
      if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
      {
        throw new Exception(string.Format("unzip(): Entry {0} is outside of target directory", entryName));
      }

      return targetPath;
    }

    /// <summary>
    /// Returns path names of all files of directory and its subdirectories recursively
    /// </summary>
    private static string[] getFilesRecursively(string directory)
    {
      // Each level collects its own files plus the full result of every subdirectory, then
      // flattens them into one array, files of a directory before those of its subdirectories.
      int lengthAll = 0;
      ArrayList list = new ArrayList();

      // Get direct descendants
      string[] files = Directory.GetFiles(directory);
      list.Add(files);
      lengthAll += files.Length;

      // Call recursively for descendants in subdirectories
      string[] directories = Directory.GetDirectories(directory);
      foreach (string subDirectory in directories)
      {
        string[] subFiles = getFilesRecursively(subDirectory);
        list.Add(subFiles);
        lengthAll += subFiles.Length;
      }

      // Copy all path names into array
      string[] result = new string[lengthAll];
      lengthAll = 0;
      foreach (string[] strings in list)
      {
        for (int j = 0; j < strings.Length; j++)
        {
          result[lengthAll] = strings[j];
          lengthAll++;
        }
      }

      return result;
    }
   
    /// <summary>
    /// Clears only the ReadOnly flag and leaves the other attributes as they were.
    /// </summary>
    private static void disableReadOnly(string path)
    {
      FileAttributes fa = File.GetAttributes(path);

      if ((fa & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
      {
        File.SetAttributes(path, fa & ~FileAttributes.ReadOnly);
      }
    }

  }
}
