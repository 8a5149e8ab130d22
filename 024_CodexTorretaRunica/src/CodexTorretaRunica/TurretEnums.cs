/*
 * Declares the element and body-shape choices for turrets.
 */
namespace CodexTorretaRunica {
    public enum TurretElement { Electric, Decay, Fire, Frost }

    public enum TurretShape { Original, Viper, Emerald, Ember, Aurora }
}
