/*
 * Loads a DataSet from XML, from a file path, a stream or an embedded resource, and serves it
 * through the DatasetBinder base. Only the file-path form can persist, by rewriting the whole file
 * whenever data is updated.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;

namespace DynamicObjects
{
  /// <summary>
  /// Umozni tahat definice z resourcu tzn. XmlReader(Type,Resource)
  /// </summary>
  public class XMLDataBinder : DatasetBinder
  {
    string filename = "";
    bool readSchema = true;
    public XMLDataBinder(string filename, bool readschema)
    {
      this.filename = filename;
      readSchema = readschema;
      open();
    }
    public XMLDataBinder(Stream st, bool readschema)
    {
      readSchema = readschema;
      Read(st, readSchema);
    }
    public XMLDataBinder(string resourceName)
    {
      // Every loaded assembly is searched and the first one holding the named resource wins; if
      // none does, an exception is thrown.
      foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
      {
        if (a.GetManifestResourceInfo(resourceName) != null)
        {
          Stream st = a.GetManifestResourceStream(resourceName);
          try
          {
            Read(st, true);
          }
          finally
          {
            st.Close();
          }
          return;
        }
      }
      throw new Exception("Resource '" + resourceName + "' nebyl nalezen.");
    }

    #region interface IDataBinder
    /// <summary>
    /// An empty file name or a read failure is reported through ThrowMessage and yields false
    /// instead of throwing.
    /// </summary>
    protected bool open()
    {
      if (filename == "")
      {
        ThrowMessage("Není definován XML soubor.");
        return false;
      }
      Stream st = System.IO.File.OpenRead(filename);
      try
      {
        Read(st, readSchema);
        return true;
      }
      catch (Exception ex)
      {
        ThrowMessage("Chyba načtení souboru '" + filename + "' - " + ex.Message);
        return false;
      }
      finally
      {
        st.Close();
      }
    }

    protected override bool updateData(DBDataBinder.IobjectData data)
    {
      // Changes are accepted in memory first, so even when nothing is written the DataSet no
      // longer reports them as pending.
      DataSet.AcceptChanges();
      if (filename != "")
      {
        Stream f = File.OpenWrite(filename);
        try
        {
          // OpenWrite does not truncate, so the length is cleared to keep leftover bytes of a
          // longer old file from trailing the new content.
          f.SetLength(0);
          Write(f, readSchema);
          return true;
        }
        catch (Exception ex)
        {
          ThrowMessage("Chyba uložní souboru '" + filename + "' - " + ex.Message);
          return false;
        }
        finally
        {
          f.Flush();
          f.Close();
        }
      }
      return false;
    }
    #endregion
  }
}
