/*
 * Reads one JSON file into a DataContract type T. Any failure, including a null or wrongly typed
 * result, is rethrown as InvalidDataException naming the file, with the cause kept as the inner
 * exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
namespace CodexSalaPretoTeste
{
    /// <summary>Strict DataContract JSON loader.</summary>
    internal static class LayoutJson
    {
        internal static T Read<T>(string path)where T:class
        {
            try
            {
                using(var stream=File.OpenRead(path))
                {
                    var serializer=new DataContractJsonSerializer(typeof(T));
                    var document=serializer.ReadObject(stream) as T;
                    if(document==null)throw new InvalidDataException("Documento vazio.");
                    return document;
                }
            }
            catch(Exception ex){throw new InvalidDataException("Falha ao ler "+Path.GetFileName(path)+": "+ex.Message,ex);}
        }
    }
}
