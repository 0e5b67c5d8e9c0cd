/*
 * Describes one PostgreSQL connection, checks it, builds the Npgsql connection string from it and
 * stores it as XML. On save, the password is written to a copy according to
 * DbConfigPasswordSaveType, so the live object keeps the real value. On read, the password is
 * always run through Decrypt, which uses Windows DPAPI with machine scope. An encrypted file can
 * therefore only be read back on the machine that wrote it.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace RcTranCore
{
    public class DbConfig : XmlSerializible<DbConfig>, ICloneable
    {
        [XmlIgnore] private const string DefaultPort = "5432";
        [XmlIgnore] private const string DefaultEncoding = "UTF8";
        public string Address;
        public string Port = DefaultPort;
        public string User;
        public string Password;
        public string DbName;
        public string Node;
        public string DbEncoding = DefaultEncoding;
        /// <summary>
        /// IsNeedSave and IsCreateDb are runtime flags kept out of the XML.
        /// </summary>
        [XmlIgnore] public bool IsNeedSave = false;
        [XmlIgnore] public bool IsCreateDb = false;

        /// <summary>
        /// This is the boolean form of CheckIsValid: it tests the same fields and port rule but
        /// does not say which one failed.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Address) &&
                   !string.IsNullOrEmpty(User) &&
                   !string.IsNullOrEmpty(Password) &&
                   !string.IsNullOrEmpty(DbName) &&
                   !string.IsNullOrEmpty(Node) &&
                   IsPortCorrect(Port);
        }

        public void CheckIsValid()
        {
            Utils.CheckParamEmpty(Address, "Не задан адрес сервера БД");
            Utils.CheckParamEmpty(User, "Не задан логин");
            Utils.CheckParamEmpty(Password, "Не задан пароль");
            Utils.CheckParamEmpty(DbName, "Не задано название БД");
            Utils.CheckParamEmpty(Node, "Не задана конфигурация");
            if (!IsPortCorrect(Port)) throw new RctException(ErrorCode.User, "Неверный параметр ", "Порт");
        }

        /// <summary>
        /// An empty port is accepted and later replaced by 5432. Otherwise exactly four digits are
        /// required, so "5432" passes while "80" or "65432" fail.
        /// </summary>
        private static bool IsPortCorrect(string port)
        {
            return string.IsNullOrEmpty(port) || port.Length == 4 && Utils.IsDigits(port);
        }

        public string GetConnString()
        {
            // An empty Port or DbEncoding falls back to its default, so the string always names
            // both keys.
            var builder = new DbConnectionStringBuilder
            {
                {"Server", Address},
                {"Username", User},
                {"Password", Password},
                {"Database", DbName},
                {"Port", string.IsNullOrEmpty(Port) ? DefaultPort : Port},
                {"Encoding", string.IsNullOrEmpty(DbEncoding) ? DefaultEncoding : DbEncoding}
            };
            return builder.ConnectionString;
        }

        public string GetShortStr()
        {
            return "'" + DbName + "' (" + Address + ":" + (Port ?? DefaultPort) + ")";
        }

        public static DbConfig ReadConfig(string configFileName)
        {
            if (!File.Exists(configFileName))
                throw new Exception("Не найден файл настроек подключения к БД: '" + configFileName + "'");

            using (var fs = File.OpenRead(configFileName))
            {
                var dbConfig = Deserialize(fs);
                fs.Close();
                // A stored value that is not DPAPI output from this machine, such as a masked or
                // plain password, makes Decrypt log the error and leaves Password null.
                if (dbConfig != null) dbConfig.Password = Decrypt(dbConfig.Password);
                return dbConfig;
            }
        }

        public void SaveConfig(string dbConfigFile, DbConfigPasswordSaveType psType)
        {
            SaveConfig(this, dbConfigFile, psType);
        }

        private static void SaveConfig(DbConfig dbConfig, string dbConfigFile, DbConfigPasswordSaveType psType)
        {
            // The old file is deleted first because OpenWrite does not truncate, and a shorter XML
            // would otherwise leave stale bytes at the end.
            if (File.Exists(dbConfigFile)) File.Delete(dbConfigFile);

            using (var fs = File.OpenWrite(dbConfigFile))
            {
                // Clone is shallow, which is enough here since all fields are strings or booleans,
                // so changing fc.Password leaves the caller's object untouched.
                var fc = (DbConfig) dbConfig.Clone();
                switch (psType)
                {
                    case DbConfigPasswordSaveType.Encrypted:
                        fc.Password = Crypt(dbConfig.Password);
                        break;
                    case DbConfigPasswordSaveType.Masked:
                        fc.Password = "********";
                        break;
                }
                fc.Serialize(fs);
                fs.Close();
            }
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        private static string Crypt(string text)
        {
            return Convert.ToBase64String(
                ProtectedData.Protect(
                    Encoding.Unicode.GetBytes(text), null, DataProtectionScope.LocalMachine));
        }

        private static string Decrypt(string text)
        {
            try
            {
                return Encoding.Unicode.GetString(
                    ProtectedData.Unprotect(
                        Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine));
            }
            catch(Exception e)
            {
                RctLogger.Error(false, "Ошибка расшифровки пароля", e);
                return null;
            }
        }
    }
}
