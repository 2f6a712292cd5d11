/*
 * Serializable data records for selectable characters: each character's stats with its own skill
 * list, a wrapper holding every choice, and skill entries.
 */
using System.Collections.Generic;
using UnityEngine;
 

[System.Serializable]
public class PlayerProperty
{
    //角色名称
    public string name;
    public float hp;
    public float attack;
    public int attackCount;
    public float attackRange;
    public float attackCD;
    public float moveRange;
    public float moveCount;
    public float moveCD;
    public float crossingHeight;
    /// <summary>
    /// Skills belong to each character, so the same skill name can carry different values per
    /// character.
    /// </summary>
    public List<Skill> skills;
}

[System.Serializable]
public class PlayerPropertyList
{
    // 存放了当前所有可选角色
    public List<PlayerProperty> playerPropertyList;
}

[System.Serializable]
public class Skill
{
    //技能名称
    public string name;
    //技能描述
    public string description;
    //技能攻击
    public float damage;
    //范围
    public float Range;
    //技能冷却
    public float cd;
    //技能次数限制 -1 表示无限
    public int skillCount;
}
