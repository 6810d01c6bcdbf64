// Stand-in for Windows Installer's managed types (Microsoft.Deployment.WindowsInstaller): the
// session is the host's object, here a plain property bag that the caller fills.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// Сессия установщика: свойства по имени; незаданное свойство пусто, как в Windows Installer.
    /// </summary>
    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public string this[string name]
        {
            get
            {
                return _properties.TryGetValue(name, out var value) ? value : string.Empty;
            }
            set
            {
                _properties[name] = value;
            }
        }

        /// <summary>
        /// Передаёт сообщение установщику. Интерфейса здесь нет, поэтому сообщение, как при тихой
        /// установке, только пишется в журнал (stderr) и никого не ждёт.
        /// </summary>
        public MessageResult Message(InstallMessage messageType, Record record)
        {
            Console.Error.WriteLine($"{messageType}: {record.FormatString}");
            return MessageResult.None;
        }
    }

    /// <summary>
    /// Запись с текстом сообщения.
    /// </summary>
    public class Record
    {
        public string FormatString { get; set; }
    }

    /// <summary>
    /// Вид сообщения установщику.
    /// </summary>
    public enum InstallMessage
    {
        Error = 0x01000000
    }

    /// <summary>
    /// Ответ на сообщение; None, когда отвечать некому.
    /// </summary>
    public enum MessageResult
    {
        None = 0
    }

    /// <summary>
    /// Результат кастомного действия.
    /// </summary>
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure
    }

    /// <summary>
    /// Помечает метод, который установщик вызывает как кастомное действие.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}
