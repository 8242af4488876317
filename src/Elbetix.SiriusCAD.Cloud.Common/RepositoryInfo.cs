using System;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Информация о каталоге (единиц, шаблонов ФБ, шаблонов LN).
    /// </summary>
    public class RepositoryInfo
    {
        /// <summary>
        /// Создаёт информацию о каталоге.
        /// </summary>
        /// <param name="id">Идентификатор каталога.</param>
        /// <param name="behaviorFlags">Флаги поведения.</param>
        /// <param name="repositoryLocation">Расположение каталога.</param>
        /// <param name="reposInterface">Вид каталога.</param>
        /// <param name="name">Название.</param>
        /// <param name="description">Описание.</param>
        public RepositoryInfo(Guid id, BehaviorFlags behaviorFlags, RepositoryLocation repositoryLocation,
                              ReposInterface reposInterface, string name, string description)
        {
            Id = id;
            BehaviorFlags = behaviorFlags;
            RepositoryLocation = repositoryLocation;
            ReposInterface = reposInterface;
            Name = name;
            Description = description;
        }

        public Guid Id { get; }

        public BehaviorFlags BehaviorFlags { get; }

        public RepositoryLocation RepositoryLocation { get; }

        public ReposInterface ReposInterface { get; }

        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// Читает информацию о каталоге из элемента
        /// &lt;repositoryInfo id="…" behaviorFlags="…" repositoryLocation="…" reposInterface="…"&gt;&lt;name&gt;…&lt;/name&gt;&lt;description&gt;…&lt;/description&gt;&lt;/repositoryInfo&gt;.
        /// Обязателен только атрибут id.
        /// </summary>
        /// <param name="element">Элемент &lt;repositoryInfo&gt;.</param>
        public static RepositoryInfo Load(XElement element)
        {
            return new RepositoryInfo(
                (Guid)element.Attribute("id"),
                readEnum<BehaviorFlags>(element, "behaviorFlags"),
                readEnum<RepositoryLocation>(element, "repositoryLocation"),
                readEnum<ReposInterface>(element, "reposInterface"),
                (string)element.Element("name"),
                (string)element.Element("description"));
        }

        private static T readEnum<T>(XElement element, string name) where T : struct
        {
            var attr = element.Attribute(name);
            return attr == null ? default(T) : Enum.Parse<T>(attr.Value, true);
        }
    }
}
