using System;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Информация о шаблоне LN (файл *.lnt).
    /// </summary>
    public class LNTemplateInfo
    {
        /// <summary>
        /// Создаёт информацию о шаблоне.
        /// </summary>
        /// <param name="id">Идентификатор шаблона.</param>
        /// <param name="repositoryId">Идентификатор каталога шаблонов.</param>
        /// <param name="lnClass">Класс LN.</param>
        /// <param name="description">Описание.</param>
        /// <param name="palettePath">Путь в палитре.</param>
        public LNTemplateInfo(Guid id, Guid repositoryId, string lnClass, string description, string palettePath)
        {
            Id = id;
            RepositoryId = repositoryId;
            LnClass = lnClass;
            Description = description;
            PalettePath = palettePath;
        }

        public Guid Id { get; }

        public Guid RepositoryId { get; }

        public string LnClass { get; }

        public string Description { get; }

        public string PalettePath { get; }

        /// <summary>
        /// Читает информацию о шаблоне из атрибутов корневого элемента файла *.lnt:
        /// id (обязателен), repositoryId, lnClass, description, palettePath.
        /// </summary>
        /// <param name="element">Корневой элемент файла *.lnt.</param>
        public static LNTemplateInfo Load(XElement element)
        {
            return new LNTemplateInfo(
                (Guid)element.Attribute("id"),
                (Guid?)element.Attribute("repositoryId") ?? Guid.Empty,
                (string)element.Attribute("lnClass"),
                (string)element.Attribute("description"),
                (string)element.Attribute("palettePath"));
        }
    }
}
