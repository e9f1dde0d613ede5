// Stand-in for Easy Save 3 (ES3): each save file is a JSON object of keys on disk.
using System.IO;
using Newtonsoft.Json.Linq;

public static class ES3
{
    public static bool KeyExists(string key, string filePath)
    {
        return Read(filePath).ContainsKey(key);
    }

    public static T Load<T>(string key, string filePath)
    {
        return Read(filePath)[key].ToObject<T>();
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        JObject file = Read(filePath);
        file[key] = JToken.FromObject(value);
        File.WriteAllText(filePath, file.ToString());
    }

    private static JObject Read(string filePath)
    {
        return File.Exists(filePath) ? JObject.Parse(File.ReadAllText(filePath)) : new JObject();
    }
}
