/*
 * Holds one process-wide map from card ID to a hash value. Reads and writes lock the dictionary,
 * so threads can share it, and IDs that were never set read as 0.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using BluBoxControlServer.Tools;
using BluBoxControlServer.Tools.SQLLite;

namespace BluBoxControlServer.Business
{
   internal class MD5Bucket
   {
       private readonly Dictionary<long, long> _dic = new Dictionary<long, long>();
        
       public static MD5Bucket Current
       {
           get { return _sing; }
       }

       public long GetHashForID(long bluCardID)
       {
           lock (_dic)
           {
               long result;
               return _dic.TryGetValue(bluCardID, out result) ? result : 0;
           }
       }

       public void SetHashForID(long bluCardID, long hash)
       {
           lock (_dic)
           {
               _dic[bluCardID] = hash;
           }
       }

       private static readonly MD5Bucket _sing = new MD5Bucket();
   }
}
