/*
 * A bite needs the target within 2.3 horizontally and 1.8 vertically, no more than 50° off
 * forward, and a clear line of sight.
 */
using UnityEngine;

namespace CodexLoboGelo {
 public static class WolfCombat {
  public static bool CanBite(Vector3 origin,Vector3 forward,Vector3 feet,Vector3 center,int environment){Vector3 d=feet-origin;d.y=0;return Mathf.Abs(feet.y-origin.y)<1.8f&&d.magnitude<=2.3f&&Vector3.Angle(forward,d)<=50&&!Physics.Linecast(origin+Vector3.up*.9f,center,environment,QueryTriggerInteraction.Ignore);}
 }
}
