namespace Elbetix.SiriusCAD.Cloud.Client {
  using System;
  
  
  /// <summary>
  ///   Класс ресурса со строгим типом для поиска локализованных строк и т.д.
  /// </summary>
  // Этот класс создан автоматически классом StronglyTypedResourceBuilder
  // с помощью такого средства, как ResGen или Visual Studio.
  // Чтобы добавить или удалить член, измените файл (.ResX), а затем перезапустите ResGen
  // с параметром /str или перестройте свой проект VS.
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  internal class MsgStrings {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal MsgStrings() {
    }
    
    /// <summary>
    ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
      get {
        if (object.ReferenceEquals(resourceMan, null)) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Elbetix.SiriusCAD.Cloud.Client.MsgStrings", typeof(MsgStrings).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    /// <summary>
    ///   Переопределяет свойство CurrentUICulture текущего потока для всех
    ///   обращений к ресурсу с помощью этого класса ресурса со строгим типом.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на used guard key not found in company.
    /// </summary>
    internal static string BurnedGuardKeyNotFound {
      get {
        return ResourceManager.GetString("BurnedGuardKeyNotFound", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Directory not found: {0}.
    /// </summary>
    internal static string DirectoryNotFound {
      get {
        return ResourceManager.GetString("DirectoryNotFound", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на сloud operation is empty.
    /// </summary>
    internal static string EmptyCloudOperationMsg {
      get {
        return ResourceManager.GetString("EmptyCloudOperationMsg", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Loaded file from server: {0}.
    /// </summary>
    internal static string FileLoaded {
      get {
        return ResourceManager.GetString("FileLoaded", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Error load file data from {0}.
    /// </summary>
    internal static string FileLoadError {
      get {
        return ResourceManager.GetString("FileLoadError", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Error save file data to {0}.
    /// </summary>
    internal static string FileSaveError {
      get {
        return ResourceManager.GetString("FileSaveError", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Get file from server: {0}.
    /// </summary>
    internal static string GetFile {
      get {
        return ResourceManager.GetString("GetFile", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на get result: {0}.
    /// </summary>
    internal static string GetResult {
      get {
        return ResourceManager.GetString("GetResult", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Grd error: {0}.
    /// </summary>
    internal static string GrdError {
      get {
        return ResourceManager.GetString("GrdError", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Guard key removed.
    /// </summary>
    internal static string GrdKeyRemoved {
      get {
        return ResourceManager.GetString("GrdKeyRemoved", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Inconsistent arguments. Loaded {0} rows, attempted to save {1} rows.
    /// </summary>
    internal static string InconsistentArgumentData {
      get {
        return ResourceManager.GetString("InconsistentArgumentData", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, подобную Login employee unauthorized.
    /// </summary>
    internal static string LoginEmployeeUnauthorized {
      get {
        return ResourceManager.GetString("LoginEmployeeUnauthorized", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, подобную Login unauthorized.
    /// </summary>
    internal static string LoginUnauthorized {
      get {
        return ResourceManager.GetString("LoginUnauthorized", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, подобную {locId}[{model.Name}] untill [{loc.TimeOut}] Not Found({typeof(T0).Name}) .
    /// </summary>
    internal static string NotFoundMsg {
      get {
        return ResourceManager.GetString("NotFoundMsg", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Object expired.
    /// </summary>
    internal static string ObjectExpired {
      get {
        return ResourceManager.GetString("ObjectExpired", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на receive data size ({0} bytes).
    /// </summary>
    internal static string ReceiveData {
      get {
        return ResourceManager.GetString("ReceiveData", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на receive data size {0}%.
    /// </summary>
    internal static string ReceivedPercent {
      get {
        return ResourceManager.GetString("ReceivedPercent", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Repository attached to employee..
    /// </summary>
    internal static string RepositoryAttached {
      get {
        return ResourceManager.GetString("RepositoryAttached", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Repository type {0} is not supported.
    /// </summary>
    internal static string RepositoryTypeNotSupport {
      get {
        return ResourceManager.GetString("RepositoryTypeNotSupport", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Response content badformat.
    /// </summary>
    internal static string ResponseContentBadFormat {
      get {
        return ResourceManager.GetString("ResponseContentBadFormat", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на response Content is NULL.
    /// </summary>
    internal static string ResponseContentNull {
      get {
        return ResourceManager.GetString("ResponseContentNull", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на {0}[{1}]: {2}.
    /// </summary>
    internal static string ResponseError {
      get {
        return ResourceManager.GetString("ResponseError", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Response status code does not indicate success.
    /// </summary>
    internal static string ResponseErrorForbidden {
      get {
        return ResourceManager.GetString("ResponseErrorForbidden", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на response is Ok.
    /// </summary>
    internal static string ResponseOkProgressMsg {
      get {
        return ResourceManager.GetString("ResponseOkProgressMsg", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Ошибка: {0}.
    /// </summary>
    internal static string Result_Finished {
      get {
        return ResourceManager.GetString("Result_Finished", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Итог: есть ошибки.
    /// </summary>
    internal static string Result_HasErrors {
      get {
        return ResourceManager.GetString("Result_HasErrors", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Итог: есть ошибки и предупреждения.
    /// </summary>
    internal static string Result_HasErrorsAndWarnings {
      get {
        return ResourceManager.GetString("Result_HasErrorsAndWarnings", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Итог: есть предупреждения.
    /// </summary>
    internal static string Result_HasWarnings {
      get {
        return ResourceManager.GetString("Result_HasWarnings", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Итог: сгенерирование завершено успешно.
    /// </summary>
    internal static string Result_Success {
      get {
        return ResourceManager.GetString("Result_Success", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на send data to server({0}%).
    /// </summary>
    internal static string SendedPercent {
      get {
        return ResourceManager.GetString("SendedPercent", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на send request data to server.
    /// </summary>
    internal static string SendRequest {
      get {
        return ResourceManager.GetString("SendRequest", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Ищет локализованную строку, похожую на Unexpected task state.
    /// </summary>
    internal static string UnexpectedTaskState {
      get {
        return ResourceManager.GetString("UnexpectedTaskState", resourceCulture);
      }
    }
  }
}
