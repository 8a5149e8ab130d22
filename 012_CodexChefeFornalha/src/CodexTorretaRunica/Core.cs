/*
 * TurretSpec is an immutable record of a turret's placement, combat timing, element, status,
 * shape, scale and colour, set once in its constructor. TurretCatalog lists the base turrets.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using SideLoader;
using UnityEngine;

namespace CodexTorretaRunica
{
    public sealed class TurretSpec
    {
        public readonly string Id, Name, Status;
        public readonly float X, Z, Health, Range, Damage, Impact, Warning, Fire, Cooldown, Buildup, Scale, Red, Green, Blue;
        public readonly TurretElement Element;
        public readonly TurretShape Shape;
        public TurretSpec(string id, string name, float x, float z, float health, float range, float damage,
            float impact, float warning, float fire, float cooldown, TurretElement element, string status,
            float buildup, TurretShape shape, float scale, float red, float green, float blue)
        {
            Id=id; Name=name; X=x; Z=z; Health=health; Range=range; Damage=damage; Impact=impact; Warning=warning;
            Fire=fire; Cooldown=cooldown; Element=element; Status=status; Buildup=buildup; Shape=shape;
            Scale=scale; Red=red; Green=green; Blue=blue;
        }
    }

    public static class TurretCatalog
    {
        /// <summary>
        /// Entries are positional: id, name, x, z, health, range, damage, impact, warning, fire,
        /// cooldown, element, status, buildup, shape, scale, red, green, blue. For example, brasa
        /// has 45 health, range 18 and damage 14. ArenaCatalog copies entries 0, 2, 3 and 4 by
        /// index, so reordering this array changes the arena turrets.
        /// </summary>
        public static readonly TurretSpec[] All = {
            new TurretSpec("azul","Sentinela Runica de Treino",-18,-40,1,12,12,8,1.1f,.45f,3.2f,TurretElement.Electric,null,0,TurretShape.Original,1,.15f,.65f,1),
            new TurretSpec("vibora","Vibora",18,-44,24,8,6,0,.25f,.16f,.55f,TurretElement.Decay,"Poisoned",35,TurretShape.Viper,1.1f,.38f,1,.08f),
            new TurretSpec("esmeralda","Esmeralda",46,-9,32,16,8,0,.55f,.22f,1.1f,TurretElement.Decay,"Poisoned",100,TurretShape.Emerald,1.15f,.04f,.86f,.34f),
            new TurretSpec("brasa","Brasa",-46,8,45,18,14,6,.8f,.35f,2.2f,TurretElement.Fire,"Burning",100,TurretShape.Ember,1.2f,1,.12f,.04f),
            new TurretSpec("aurora","Aurora",22,39,60,28,22,14,1.4f,.45f,4.2f,TurretElement.Frost,null,0,TurretShape.Aurora,1.35f,.8f,.94f,1)
        };
    }
}
