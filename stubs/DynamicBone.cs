// Stand-in for the Dynamic Bone physics component: it holds the settings it is given and simulates nothing,
// since its simulation would outgrow all its callers.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public Transform root;
    public float stiffness;
    public float bounce;
    public float damping;
    public float friction;
    public float displacement;
    public float distanceFactor;
    public float sinkFactor;
    public float verticalSinkFactor;
    public float horizontalSinkFactor;
    public Vector3 gravityScale = new Vector3(1f, 1f, 1f);
    public float velocityForce;
    public Vector3 pullPoint;
    public Vector3 endPullPoint;
    public Vector3 horizontalPullPoint;
    public List<Transform> frozenBones;
    public FreezeAxis freezeAxis;

    public enum FreezeAxis
    {
        None,
        X,
        Y,
        Z
    }
}
