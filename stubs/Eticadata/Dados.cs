// Stand-in for the ERP's SDK (Eticadata): a plain host that lets the driver run. The company data
// lives in one XML file, <server>/<database>.xml, loaded by InitializeEtiApp and written back on
// every Update. Records are kept as elements whose attributes are their public properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Eticadata.ERP
{
    /// <summary>
    /// Takes the place of the ERP's SQL Server database. Tabela adds a missing table element on
    /// first use, Procurar matches a record on its Chave attribute, and Guardar replaces or appends
    /// the record and saves the whole file each time.
    /// </summary>
    internal static class Dados
    {
        internal static XDocument oDoc;
        internal static string sFicheiro;

        internal static bool Carregar(string sPath)
        {
            if (!File.Exists(sPath))
                return false;
            sFicheiro = sPath;
            oDoc = XDocument.Load(sPath);
            return true;
        }

        internal static XElement Tabela(string sNome)
        {
            XElement e = oDoc.Root.Element(sNome);
            if (e == null)
                oDoc.Root.Add(e = new XElement(sNome));
            return e;
        }

        internal static IEnumerable<XElement> Registos(string sTabela)
        {
            return Tabela(sTabela).Elements();
        }

        internal static XElement Procurar(string sTabela, string sChave)
        {
            return Registos(sTabela).FirstOrDefault(e => (string)e.Attribute("Chave") == sChave);
        }

        internal static T Ler<T>(string sTabela, string sChave) where T : class
        {
            XElement e = Procurar(sTabela, sChave);
            return e == null ? null : (T)Xml.Ler(e, typeof(T));
        }

        internal static void Guardar(string sTabela, string sChave, object oRegisto)
        {
            XElement eNovo = Xml.Gravar(oRegisto.GetType().Name, oRegisto);
            eNovo.SetAttributeValue("Chave", sChave);
            XElement eAntigo = Procurar(sTabela, sChave);
            if (eAntigo != null)
                eAntigo.ReplaceWith(eNovo);
            else
                Tabela(sTabela).Add(eNovo);
            oDoc.Save(sFicheiro);
        }

        internal static string Chave(params object[] aPartes)
        {
            return string.Join("|", aPartes.Select(o => Xml.Texto(o)));
        }
    }

    // Writes and reads an object's public read-write properties: simple values as attributes,
    // objects and lists as child elements, a string dictionary as <Campo Nome Valor/> children.
    internal static class Xml
    {
        private static IEnumerable<PropertyInfo> Props(Type t)
        {
            return t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && (p.GetSetMethod() != null || typeof(IList).IsAssignableFrom(p.PropertyType) || typeof(IDictionary).IsAssignableFrom(p.PropertyType)) && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(XmlIgnoreAttribute), true));
        }

        private static bool Simples(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t == typeof(decimal);
        }

        internal static string Texto(object o)
        {
            if (o is DateTime dt) return dt.ToString("o", CultureInfo.InvariantCulture);
            if (o is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        private static object Valor(string s, Type t)
        {
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        internal static XElement Gravar(string sNome, object o)
        {
            XElement e = new XElement(sNome);
            foreach (PropertyInfo p in Props(o.GetType()))
            {
                object v = p.GetValue(o);
                if (v == null) continue;
                if (Simples(p.PropertyType))
                    e.SetAttributeValue(p.Name, Texto(v));
                else if (v is ICollection col && col.Count == 0)
                    continue;
                else if (v is IDictionary dic)
                {
                    XElement eDic = new XElement(p.Name);
                    foreach (DictionaryEntry de in dic)
                        eDic.Add(new XElement("Campo", new XAttribute("Nome", de.Key), new XAttribute("Valor", de.Value ?? "")));
                    e.Add(eDic);
                }
                else if (v is IList lst)
                {
                    XElement eLst = new XElement(p.Name);
                    foreach (object i in lst)
                        eLst.Add(Simples(i.GetType()) ? new XElement("Valor", Texto(i)) : Gravar("Item", i));
                    e.Add(eLst);
                }
                else
                    e.Add(Gravar(p.Name, v));
            }
            return e;
        }

        internal static object Ler(XElement e, Type t)
        {
            object o = Activator.CreateInstance(t, true);
            foreach (PropertyInfo p in Props(t))
            {
                XAttribute a = e.Attribute(p.Name);
                XElement c = e.Element(p.Name);
                if (a != null && Simples(p.PropertyType))
                    p.SetValue(o, Valor(a.Value, p.PropertyType));
                else if (c == null)
                    continue;
                else if (typeof(IDictionary).IsAssignableFrom(p.PropertyType))
                {
                    IDictionary dic = (IDictionary)p.GetValue(o);
                    foreach (XElement i in c.Elements())
                        dic[(string)i.Attribute("Nome")] = (string)i.Attribute("Valor");
                }
                else if (typeof(IList).IsAssignableFrom(p.PropertyType))
                {
                    IList lst = (IList)p.GetValue(o);
                    Type tItem = p.PropertyType.IsGenericType ? p.PropertyType.GetGenericArguments()[0] : p.PropertyType.BaseType.GetGenericArguments()[0];
                    foreach (XElement i in c.Elements())
                        lst.Add(Simples(tItem) ? Valor(i.Value, tItem) : Ler(i, tItem));
                }
                else
                    p.SetValue(o, Ler(c, p.PropertyType));
            }
            if (o is RegistoEti r)
                r.IsNew = false;
            return o;
        }
    }

    // What every ERP record has: its state, the last error and the user fields (by name or index).
    public abstract class RegistoEti
    {
        [XmlIgnore] public bool IsNew { get; set; } = true;
        [XmlIgnore] public string EtiErrorCode { get; set; } = "";
        [XmlIgnore] public string EtiErrorDescription { get; set; } = "";
        public Dictionary<string, string> CamposAdicionais { get; } = new Dictionary<string, string>();

        public void set_CampoAdicional(string sNome, object oValor)
        {
            CamposAdicionais[sNome] = Xml.Texto(oValor);
        }

        public void set_CampoAdicional(short iIndice, object oValor)
        {
            CamposAdicionais[iIndice.ToString()] = Xml.Texto(oValor);
        }

        protected bool Erro(string sCodigo, string sDescricao)
        {
            EtiErrorCode = sCodigo;
            EtiErrorDescription = sDescricao;
            return false;
        }

        protected bool Ok()
        {
            EtiErrorCode = "";
            EtiErrorDescription = "";
            return true;
        }
    }

    // A list read with 1-based indexes, as the ERP's document lines are.
    public class Linhas<T> : List<T>
    {
        public new T this[int i] => base[i - 1];
    }
}
