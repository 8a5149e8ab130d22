/*
 * Keeps every renderer under this object hidden, including those added later. It rescans every .15
 * s for the first 4 s and every second after that, using unscaled time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CodexLoboGelo {
 internal sealed class InvisibleReceiver : MonoBehaviour {
  readonly List<Renderer> renderers=new List<Renderer>();
  float started=-1,nextScan;
  void LateUpdate(){ if(started<0)started=Time.unscaledTime;if(Time.unscaledTime>=nextScan){GetComponentsInChildren(true,renderers);nextScan=Time.unscaledTime+(Time.unscaledTime-started<4?.15f:1);}
   foreach(Renderer renderer in renderers)if(renderer!=null&&renderer.enabled)renderer.enabled=false;}
 }
}
