/*
 * Builds date and time literals for SQL text in the syntax of the engine code that
 * Conexiones.DevuelveManejadorBaseDeDatos returns, alongside small character and string helpers.
 */
using System;

namespace PS_Formatos
{
    internal class Formatos
    {
        #region FORMATOS
        /// <summary>
        /// Access gets #yyyy/MM/dd#, MySQL gets 'yyyy-MM-dd', and SQL Server or any other code gets
        /// 'yyyyMMdd'. The "0#" format pads to at least two digits, so month 3 becomes "03" while a
        /// four-digit year is unchanged.
        /// </summary>
        public static string GenerarFecha(DateTime dtFecha, byte bytManejador)
        {
            string sCadena = "";

            switch (bytManejador)
            {
                case 2:         //ACCESS.
                    sCadena = "#" + dtFecha.Year.ToString("0#") + "/" + dtFecha.Month.ToString("0#") +
                        "/" + dtFecha.Day.ToString("0#") + "#";
                    break;
                case 3:         //SQLSERVER.
                    sCadena = "'" + dtFecha.Year.ToString("0#") + dtFecha.Month.ToString("0#") +
                        dtFecha.Day.ToString("0#") + "'";
                    break;
                case 4:         //MYSQL.
                    sCadena = "'" + dtFecha.Year.ToString("0#") + "-" + dtFecha.Month.ToString("0#") +
                        "-" + dtFecha.Day.ToString("0#") + "'";
                    break;
                default:
                    sCadena = "'" + dtFecha.Year.ToString("0#") + dtFecha.Month.ToString("0#") +
                        dtFecha.Day.ToString("0#") + "'";
                    break;
            }

            return sCadena;
        }

        /// <summary>
        /// Hours come from the 24-hour Hour property, so 3 PM becomes 15:00:00; Access wraps the
        /// value in #, every other engine in single quotes.
        /// </summary>
        public static string GenerarHora(DateTime dtHora, byte bytManejador)
        {
            string sCadena = "";

            if (bytManejador == 2)					//ACCESS
            {
                sCadena = "#" + dtHora.Hour.ToString("0#") + ":" + dtHora.Minute.ToString("0#") +
                    ":" + dtHora.Second.ToString("0#") + "#";
            }
            else
            {
                sCadena = "'" + dtHora.Hour.ToString("0#") + ":" + dtHora.Minute.ToString("0#") +
                    ":" + dtHora.Second.ToString("0#") + "'";
            }

            return sCadena;
        }

        /// <summary>
        /// Returns the ASCII byte of the first character. A non-ASCII character encodes as '?'
        /// (63), and an empty string throws IndexOutOfRangeException.
        /// </summary>
        public static int Asc(string s)
        {
            return System.Text.Encoding.ASCII.GetBytes(s)[0];
        }

        /// <summary>
        /// Convert.ToChar throws OverflowException for values outside 0 to 65535.
        /// </summary>
        public static char Chr(int c)
        {
            return Convert.ToChar(c);
        }

        /// <summary>
        /// Reverses UTF-16 code units, so characters stored as surrogate pairs come out split.
        /// </summary>
        public static string InvertirCadena(string sCadenaOriginal)
        {
            char[] charArray = sCadenaOriginal.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Replaces every occurrence; an empty search string throws ArgumentException.
        /// </summary>
        public static string ReemplazarCadena(string sCadenaOriginal, string sCadenaBuscada, string sCadenaNueva)
        {
            return sCadenaOriginal.Replace(sCadenaBuscada, sCadenaNueva);
        }
        #endregion
    }
}
