// Sustituto del evaluador de fórmulas COM PacificSoftDLL.PacificSoft del fabricante, que no se puede obtener: solo los miembros que llama PS_ControlPrecios.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PacificSoftDLL
{
    /// <summary>
    /// Evaluador de fórmulas aritméticas (números, símbolos, + - * / y paréntesis) con una tabla de símbolos
    /// y un analizador léxico que entrega los tokens de una fórmula uno por uno.
    /// </summary>
    public class PacificSoft
    {
        private const short C_NUMERO = 1;
        private const short C_SIMBOLO = 3;
        private const short C_OPERADOR = 4;
        private const short C_FIN = 13;

        private readonly Dictionary<string, string> dicSimbolos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string sTexto = "";
        private int iPosicion;
        private int iInicioToken;

        public short C_STRING { get { return 2; } }

        public short C_NULO { get { return 0; } }

        public short EvalToken { get; private set; }

        public string EvalContenido { get; private set; }

        public void EvalInicia()
        {
            dicSimbolos.Clear();
        }

        public void EvalModificarSimbolo(ref string Simbolo, ref string Valor)
        {
            dicSimbolos[Simbolo] = Valor ?? "";
        }

        public void EvalInitLex(ref string Formula)
        {
            sTexto = Formula ?? "";
            iPosicion = 0;
            EvalToken = C_FIN;
            EvalContenido = "";
        }

        public void EvalGetToken()
        {
            while (iPosicion < sTexto.Length && char.IsWhiteSpace(sTexto[iPosicion]))
                iPosicion++;
            iInicioToken = iPosicion;
            if (iPosicion >= sTexto.Length)
            {
                EvalToken = C_FIN;
                EvalContenido = "";
                return;
            }

            char cCaracter = sTexto[iPosicion];
            if (char.IsDigit(cCaracter) || cCaracter == '.')
            {
                while (iPosicion < sTexto.Length && (char.IsDigit(sTexto[iPosicion]) || sTexto[iPosicion] == '.'))
                    iPosicion++;
                EvalToken = C_NUMERO;
            }
            else if (char.IsLetter(cCaracter) || cCaracter == '_')
            {
                while (iPosicion < sTexto.Length && (char.IsLetterOrDigit(sTexto[iPosicion]) || sTexto[iPosicion] == '_'))
                    iPosicion++;
                EvalToken = C_SIMBOLO;
            }
            else if (cCaracter == '\'' || cCaracter == '"')
            {
                int iCierre = sTexto.IndexOf(cCaracter, iPosicion + 1);
                iPosicion = iCierre < 0 ? sTexto.Length : iCierre + 1;
                EvalToken = C_STRING;
                EvalContenido = sTexto.Substring(iInicioToken + 1, (iCierre < 0 ? sTexto.Length : iCierre) - iInicioToken - 1);
                return;
            }
            else
            {
                iPosicion++;
                EvalToken = C_OPERADOR;
            }
            EvalContenido = sTexto.Substring(iInicioToken, iPosicion - iInicioToken);
        }

        /// <summary>
        /// Evalúa la fórmula. Devuelve el valor como texto; si no se puede evaluar deja el código de error y su posición,
        /// y si algún símbolo no tiene valor devuelve "" con C_NULO como producto.
        /// </summary>
        public string EvalEvaluar(ref string Formula, ref short PosicionError, ref short Producto, ref string CodigoError)
        {
            CodigoError = "";
            PosicionError = 0;
            Producto = C_NULO;
            EvalInitLex(ref Formula);
            EvalGetToken();
            if (EvalToken == C_FIN)
                return "";

            try
            {
                decimal? cResultado = Expresion();
                if (EvalToken != C_FIN)
                    throw new FormatException("Se esperaba el fin de la fórmula");
                if (cResultado == null)
                    return "";
                Producto = C_NUMERO;
                return cResultado.Value.ToString(CultureInfo.CurrentCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArithmeticException)
            {
                CodigoError = ex.Message;
                PosicionError = (short)(iInicioToken + 1);
                return "";
            }
        }

        private decimal? Expresion()
        {
            decimal? cValor = Termino();
            while (EvalToken == C_OPERADOR && (EvalContenido == "+" || EvalContenido == "-"))
            {
                bool bSuma = EvalContenido == "+";
                EvalGetToken();
                decimal? cOperando = Termino();
                cValor = cValor == null || cOperando == null ? null : (bSuma ? cValor + cOperando : cValor - cOperando);
            }
            return cValor;
        }

        private decimal? Termino()
        {
            decimal? cValor = Factor();
            while (EvalToken == C_OPERADOR && (EvalContenido == "*" || EvalContenido == "/"))
            {
                bool bProducto = EvalContenido == "*";
                EvalGetToken();
                decimal? cOperando = Factor();
                if (cValor == null || cOperando == null)
                    cValor = null;
                else if (bProducto)
                    cValor = cValor * cOperando;
                else
                    cValor = cValor / cOperando;
            }
            return cValor;
        }

        private decimal? Factor()
        {
            decimal? cValor;
            string sContenido = EvalContenido;
            switch (EvalToken)
            {
                case C_NUMERO:
                    cValor = decimal.Parse(sContenido, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                    break;
                case C_SIMBOLO:
                    string sValor;
                    if (!dicSimbolos.TryGetValue(sContenido, out sValor))
                        throw new FormatException("Símbolo no definido: " + sContenido);
                    cValor = sValor.Trim().Length == 0 ? (decimal?)null : decimal.Parse(sValor, NumberStyles.Float, CultureInfo.CurrentCulture);
                    break;
                case C_OPERADOR:
                    if (sContenido == "-" || sContenido == "+")
                    {
                        EvalGetToken();
                        cValor = Factor();
                        return sContenido == "-" ? -cValor : cValor;
                    }
                    if (sContenido != "(")
                        throw new FormatException("Operador inesperado: " + sContenido);
                    EvalGetToken();
                    cValor = Expresion();
                    if (EvalToken != C_OPERADOR || EvalContenido != ")")
                        throw new FormatException("Se esperaba )");
                    break;
                default:
                    throw new FormatException("Elemento no válido en la fórmula: " + sContenido);
            }
            EvalGetToken();
            return cValor;
        }
    }
}
