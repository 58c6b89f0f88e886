// Stand-in for the bank's common services library, file store
// (RB.Isor.Common.Services.FileStore): files kept in its own table RM_FILESTORE (name, content
// type, length, content), by an int id. It takes no DBLib: it writes through the frame connection
// (CommonDb), outside the caller's transaction.
using System;
using System.IO;
using System.Web;

namespace RB.Isor.Common.Services
{
    public static class FileStore
    {
        /// <summary>Stores an uploaded file; its id.</summary>
        public static int SaveFile(HttpPostedFile aFile)
        {
            using (MemoryStream lContent = new MemoryStream())
            {
                aFile.InputStream.CopyTo(lContent);
                return SaveFile(lContent.ToArray(), aFile.FileName, aFile.ContentType);
            }
        }

        /// <summary>Stores the content under the file name and content type; its id.</summary>
        public static int SaveFile(byte[] aContent, string aFileName, string aContentType)
        {
            int lId = Convert.ToInt32(CommonDb.Scalar("SELECT RM_FILESTORE_SEQ.NEXTVAL FROM DUAL"));
            CommonDb.Execute("INSERT INTO RM_FILESTORE (IDFILESTORE, FILENAME, CONTENTTYPE, CONTENTLENGTH, CONTENT, CREATEDAT) VALUES (:ID, :NAME, :TYPE, :LEN, :CONTENT, :NOW)",
                "ID", lId, "NAME", aFileName, "TYPE", aContentType, "LEN", aContent.Length, "CONTENT", aContent, "NOW", DateTime.Now);
            return lId;
        }

        /// <summary>The stored content; null when no file has the id.</summary>
        public static byte[] GetFileContent(int aIdFileStore)
        {
            return (byte[])CommonDb.Scalar("SELECT CONTENT FROM RM_FILESTORE WHERE IDFILESTORE = :ID", "ID", aIdFileStore);
        }

        public static void DeleteFile(int aIdFileStore)
        {
            CommonDb.Execute("DELETE FROM RM_FILESTORE WHERE IDFILESTORE = :ID", "ID", aIdFileStore);
        }
    }
}
