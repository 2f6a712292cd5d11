/*
 * Defines serializable shapes for patient and score JSON, plus ScoreManager, which loads them from
 * Resources. OnInit reads the PatientInfo, TotalScore and PatientStatus text assets, builds a
 * name-keyed table of zeroed FirstScene scores, writes the loaded score data to the persistent
 * data folder, and marks every PingGu status entry false. GetScore hands back the parsed score
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public class PatientStatus
{
    public List<string> PingGu;

    public List<string> ZhiXue;

    public List<string> BaoZa;

    public List<string> GuDing;

    public List<string> BanYun;
}

[Serializable]
public class scoreBody
{
    public string id;
    public string name;
    public int maxScore;
    public int currentScore;
}

[Serializable]
public class ScoreJson
{
    public List<scoreBody> FirstScene;

    public List<scoreBody> ZhiXue;

    public List<scoreBody> BaoZa;

    public List<scoreBody> GuDing;

    public List<scoreBody> BanYun;
}

[Serializable]
public class Patient
{
    public string id;
    public string status;
    public string desc;
    public string ZhiXue;
    public string BaoZa;
    public string GuDing;
    public string BanYun;
}

[Serializable]
class PatientList
{
    public List<Patient> patientInfo;
}

public class ScoreManager : IManager
{
    private GameFacade facade;
    /// <summary>
    /// Keyed by scoreBody.name; entries copy maxScore, start currentScore at 0 and leave id unset.
    /// </summary>
    private Dictionary<string, scoreBody> scoreDict = new Dictionary<string, scoreBody>();
    private ScoreJson scoreJson;

    private List<string> localPatients = new List<string>();
    private PatientList patientList;
    private PatientStatus patientStatus;

    private Dictionary<string, bool> PingGuDict = new Dictionary<string, bool>();

    public ScoreManager(GameFacade facade)
    {
        this.facade = facade;
    }

    public void OnInit()
    {
        GetInfo();
    }

    public void Update()
    {
    }

    private void GetInfo()
    {
        var patientJson = Resources.Load<TextAsset>("PatientInfo");
        patientList = JsonUtility.FromJson<PatientList>(patientJson.text);
        var scoreJsonText = Resources.Load<TextAsset>("TotalScore");
        scoreJson = JsonUtility.FromJson<ScoreJson>(scoreJsonText.text);

        // Dictionary.Add throws on a repeated name, so FirstScene names must be unique.
        foreach (var tmp in scoreJson.FirstScene)
        {
            scoreDict.Add(tmp.name, new scoreBody
            {
                name = tmp.name,
                maxScore = tmp.maxScore,
                currentScore = 0,
            });
        }

        // Writes the score data as parsed from the resource, not the zeroed copies held in
        // scoreDict.
        WriteJson();
        var patientStatusText = Resources.Load<TextAsset>("PatientStatus");
        patientStatus = JsonUtility.FromJson<PatientStatus>(patientStatusText.text);
        foreach (var tmp in patientStatus.PingGu)
        {
            // Each PingGu entry starts false; a repeated entry throws.
            PingGuDict.Add(tmp, false);
        }
    }

    /// <summary>
    /// Returns null until OnInit has run.
    /// </summary>
    public ScoreJson GetScore()
    {
        return scoreJson;
    }

    private void WriteJson()
    {
        var json = JsonUtility.ToJson(scoreJson, true);
        // Pretty-printed JSON overwrites TotalScore.json under Application.persistentDataPath on
        // every init.
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "TotalScore.json"), json);
    }

    private void addScoreByStatus(string status, string objName)
    {
    }

    private void Instance_OnModeChagne(Mode mode)
    {
    }
}
