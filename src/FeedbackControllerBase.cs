using UnityEngine;

/// <summary>
/// Container unit for vfx than can live as long as user wants
/// </summary>
[RequireComponent(typeof(PoolablePrefab))]
public abstract class FeedbackControllerBase : MonoBehaviour
{
    enum FollowMode
    {
        NoFollow,
        FollowPositionOnly,
        UseCharacterAsParent
    }
    [SerializeField]
    FollowMode followMode = FollowMode.UseCharacterAsParent;
    
    [SerializeField] private bool useCharacterHeight;

    protected GameObject parentGameObject;
    
    float heightOffset;
    
    public abstract void RequestDestroy();
    
    public virtual void Setup(GameObject parent, float characterHeight, float characterScale)
    {
        //to place near character's center
        heightOffset = useCharacterHeight ? characterHeight : 0;
        
        //set follow target
        parentGameObject = parent;
        
        if (followMode == FollowMode.UseCharacterAsParent)
        {
            // Parented before the world position is set, so the placement is correct under the new
            // parent.
            transform.parent = parent.transform;
        }

        //init position
        transform.position = parentGameObject.transform.position + Vector3.up * heightOffset;

        //scale it
        transform.localScale = GetComponent<PoolablePrefab>().originalPrefab.transform.localScale * characterScale;
    }
    
    virtual protected void OnDisable()
    {
        // Dropping the target stops a pooled instance from following its last character.
        parentGameObject = null;
    }

    virtual protected void LateUpdate()
    {
        //slide after character if not parent
        if (parentGameObject != null && followMode == FollowMode.FollowPositionOnly)
        {
            transform.position = parentGameObject.transform.position + Vector3.up * heightOffset;
        }
    }
}
