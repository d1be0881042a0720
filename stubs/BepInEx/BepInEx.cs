// Stand-in for the BepInEx plug-in loader (BepInEx.dll), not the loader: the plug-in attribute and
// the base class with its settings file and its log, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub; the real attribute parses it into a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // O arquivo de configuracao e o log saem do BepInPlugin do proprio plug-in.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string caminho;
        // Valores lidos do arquivo, por "secao.chave".
        private readonly Dictionary<string, string> lidos = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> ligados = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            caminho = configPath;
            if (!File.Exists(caminho)) return;
            string secao = "";
            foreach (string cru in File.ReadAllLines(caminho))
            {
                string linha = cru.Trim();
                int igual = linha.IndexOf('=');
                if (linha.StartsWith("[") && linha.EndsWith("]"))
                    secao = linha.Substring(1, linha.Length - 2);
                else if (!linha.StartsWith("#") && igual > 0)
                    lidos[secao + "." + linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
            }
        }

        // O valor do arquivo quando ele tem a chave, senao o padrao; depois regrava o arquivo.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string texto;
            T valor = lidos.TryGetValue(section + "." + key, out texto)
                ? (T)Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            ConfigEntry<T> entrada = new ConfigEntry<T>
            {
                Section = section, Key = key, Description = description, Value = valor
            };
            // Binding the same section and key twice adds a second entry here, where the real Bind
            // returns the entry already bound.
            ligados.Add(entrada);
            Salvar();
            return entrada;
        }

        private void Salvar()
        {
            StringBuilder sb = new StringBuilder();
            string secao = null;
            foreach (ConfigEntryBase e in ligados)
            {
                if (e.Section != secao)
                {
                    secao = e.Section;
                    sb.AppendLine("[" + secao + "]").AppendLine();
                }
                sb.AppendLine("# " + e.Description);
                sb.AppendLine(e.Key + " = " + e.Texto).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllText(caminho, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Texto { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// This is a plain property in this stub: setting Value neither raises SettingChanged nor
        /// saves the file, which the real entry does when the file saves on each set.
        /// </summary>
        public T Value { get; set; }

        internal override string Texto
        {
            get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string nome;

        public ManualLogSource(string sourceName)
        {
            nome = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + nome + "] " + data);
        }
    }
}
