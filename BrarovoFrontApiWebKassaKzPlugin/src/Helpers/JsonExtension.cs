/*
 * Converts objects to and from JSON with Newtonsoft.Json and never lets an exception escape.
 * Failures are logged through the assignable Logger when it is set, otherwise through
 * PluginContext.Log, and a fallback value is returned instead.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Helpers;

public static class JsonExtension{
    /// <summary>
    /// Reference loops are skipped instead of throwing, and output is compact single-line JSON.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        Formatting = Formatting.None,
    };

    public static IPluginLogger Logger { get; set; }
    
    public static string ToJson(this object obj){
        string json = string.Empty;
        try
        {
            json = JsonConvert.SerializeObject(obj, SerializerSettings);
        }
        catch (Exception ex)
        {
            if(Logger != null)
                Logger.Error("ToJson :: " + ex.Message, ex);
            else
                PluginContext.Log.Error("ToJson :: " + ex.Message, ex);
        }
        // Stays an empty string when serialization threw.
        return json;
    }

    public static T? FromJson<T>(this string json) where T : class
    {
        T? result = default(T);
        try
        {
            // Uses Newtonsoft defaults, not SerializerSettings.
            result = JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception ex)
        {
            if (Logger != null)
                Logger.Error("ToJson :: " + ex.Message, ex);
            else
                PluginContext.Log.Error("ToJson :: " + ex.Message, ex);
        }
        // Null when the input could not be deserialized.
        return result;
    }
}
