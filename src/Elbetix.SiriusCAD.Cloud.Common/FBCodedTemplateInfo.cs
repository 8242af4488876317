using System;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Информация о шаблоне ФБ с кодом (файл *.s4l).
    /// </summary>
    public class FBCodedTemplateInfo
    {
        /// <summary>
        /// Создаёт информацию о шаблоне.
        /// </summary>
        /// <param name="id">Идентификатор шаблона.</param>
        /// <param name="category">Категория.</param>
        /// <param name="name">Название.</param>
        /// <param name="typeName">Имя типа.</param>
        /// <param name="description">Описание.</param>
        /// <param name="palettePath">Путь в палитре.</param>
        public FBCodedTemplateInfo(Guid id, string category, string name, string typeName, string description, string palettePath)
        {
            Id = id;
            Category = category;
            Name = name;
            TypeName = typeName;
            Description = description;
            PalettePath = palettePath;
        }

        public Guid Id { get; }

        public string Category { get; }

        public string Name { get; }

        public string TypeName { get; }

        public string Description { get; }

        public string PalettePath { get; }

        /// <summary>
        /// Читает информацию о шаблоне из атрибутов корневого элемента файла *.s4l:
        /// id (обязателен), category, name, typeName, description, palettePath.
        /// </summary>
        /// <param name="element">Корневой элемент файла *.s4l.</param>
        public static FBCodedTemplateInfo Load(XElement element)
        {
            return new FBCodedTemplateInfo(
                (Guid)element.Attribute("id"),
                (string)element.Attribute("category"),
                (string)element.Attribute("name"),
                (string)element.Attribute("typeName"),
                (string)element.Attribute("description"),
                (string)element.Attribute("palettePath"));
        }
    }
}
