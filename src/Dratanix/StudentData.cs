/*
 * Holds a student's identity fields and derives from them a lowercase ASCII id that PackUtil uses
 * for the package and folder names.
 */
using System.Text;

namespace Dratanix
{
    public class StudentData
    {
        public StudentData(string nif, string surname, string name, string email)
        {
            Nif = nif.ToUpper();
            Surname = surname;
            Name = name;
            Email = email;
        }

        public string Nif { get; private set; }
        public string Surname { get; private set; }
        public string Name { get; private set; }
        public string Email { get; private set; }

        public string GetId()
        {
            // Example: Surname "De la Peña", Name "Ana", Nif "x12" (stored as "X12") gives "De la
            // Peña_Ana-X12", which ends as "de_la_pea_ana-x12".
            var s = Surname + "_" + Name + "-" + Nif;
            
            var utf8 = Encoding.UTF8;
            // The empty replacement fallback drops each character ASCII cannot encode instead of
            // substituting '?'.
            var ascii = Encoding.GetEncoding(
                Encoding.ASCII.EncodingName, 
                new EncoderReplacementFallback(string.Empty),
                new DecoderExceptionFallback());

            byte[] asciiBytes = Encoding.Convert(utf8, ascii, utf8.GetBytes(s));
            
            string r = Encoding.ASCII.GetString(asciiBytes);
            r = r.Replace(' ', '_').ToLower();
            
            return r;
        }

        public override string ToString()
        {
            return Nif + "\n" + Surname + ", " + Name + "\n" + Email;
        }
    }
}
