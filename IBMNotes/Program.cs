/*
 * Runs a manual trial of the wrapper: it reads HTML text from a file, lists the inbox, then
 * replies to all on one message with two attachments.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace IBMNotes
{
   class Program
   {
      static void Main(string[] args)
      {
         IBMNotes Notes = new IBMNotes();

         if (Notes != null)
         {
            // Attachment paths go as a JSON array inside one string.
            string strAttach = @"[""d:\\img.jpg"",""d:\\title2.pn""]";

            string strContent = File.ReadAllText(@"C:\Users\demo\Desktop\html.txt");
            JArray jArray = Notes.GetMailList("123456", "$inbox", 0, 20000);

            string sJsonObject = "{\"id\": \"3F5AD008F725BA194825863000254AFB\",\"Subject\": \"movemail\"}";
            Notes.Reply("123456", sJsonObject, "reply mail message 021", strAttach, true, 20000);

         }
      }
   }
}
