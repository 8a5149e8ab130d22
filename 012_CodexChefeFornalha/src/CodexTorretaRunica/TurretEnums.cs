/*
 * Lists the turret's element and shape choices.
 */
namespace CodexTorretaRunica;

public enum TurretElement{Electric,Decay,Fire,Frost}

public enum TurretShape{Original,Viper,Emerald,Ember,Aurora}
