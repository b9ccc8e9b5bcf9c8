/*
 * Shows a selection marker on the navigation cell of the selected game object. SetGameObject
 * switches the tracked object and moves the subscription to its locomotion stop event. Each time
 * movement stops, the marker jumps to the anchor's new cell. Update decides visibility every
 * frame: the marker shows only while a battle is running and the object is still. A looping scale
 * tween runs from Start until OnDestroy kills it, and on waypoint cells the corner pieces spread
 * onto the underlying cells.
 */
using DG.Tweening;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.Pool;
using UnityEngine.UI;
using EVROLIN.Navigation;


namespace EVROLIN.GameUI
{
    public class CurrentSelectedGaoFeedback : MonoBehaviour
    {
        [ SerializeField ] GameObject               selectionBase;
        [ SerializeField ] List<GameObject>         selectionCorners;

        GameObject                  selectedGao;

        NavigationAnchorComponentBase navigationAnchor;
        LocomotionComponent         locomotionComponent;
        Battle.BattleManager        battleManager;

        NavigationNode              targetNavigationNode;

        Tween                       tween;

        void Awake()
        {
            battleManager = GameManagers.GetManager<Battle.BattleManager>();
        }

        void Start()
        {
            // Infinite yoyo loop that pulses the base toward 0.9 scale over half a second each
            // way.
            tween = selectionBase.transform
                .DOScale(Vector3.one * 0.9f, 0.5f)
                .SetEase( Ease.InOutQuad )
                .SetLoops( -1, LoopType.Yoyo );
        }

        /// <summary>
        /// Ignores the same object. The old listener is removed before the reference changes, so a
        /// previously selected character stops moving the marker.
        /// </summary>
        public void SetGameObject( GameObject gao )
        {
            if( gao != selectedGao )
            {
                if(locomotionComponent != null)
                {
                    locomotionComponent.onStopMoving.RemoveListener( OnStopMoving );
                }

                selectedGao = gao;

                navigationAnchor     = null;
                locomotionComponent  = null;
                targetNavigationNode = NavigationNode.invalid;

                if(selectedGao != null)
                {
                    if( selectedGao.TryGetComponent( out locomotionComponent ))
                    {
                        locomotionComponent.onStopMoving.AddListener( OnStopMoving );
                    }

                    navigationAnchor = selectedGao.GetComponent<NavigationAnchorComponentBase>();

                    // Later cell changes are picked up only through OnStopMoving.
                    targetNavigationNode = navigationAnchor.CurrentCell;

                    selectionBase.SetActive( locomotionComponent == null || !locomotionComponent.IsMoving() );
                    
                    UpdatePosition();
                }

                selectionBase.SetActive( false );
            }
        }

        void OnDestroy()
        {
            if(locomotionComponent != null)
            {
                locomotionComponent.onStopMoving.RemoveListener( OnStopMoving );
            }

             tween.Kill();
        }

        void Update()
        {
            bool isCharMoving = locomotionComponent != null && locomotionComponent.IsMoving();
            // An ended battle counts as not running.
            bool isBattleRun  = battleManager      != null && battleManager.IsInBattle() && !battleManager.IsBattleEnded();

            // Recomputed every frame, so the marker hides while the character walks and returns
            // once it stops.
            selectionBase.SetActive( isBattleRun && !isCharMoving);
        }

        void OnStopMoving(GameObject gao)
        {
            // Re-reads the cell after a move, since the cell cached in SetGameObject no longer
            // applies.
            targetNavigationNode = navigationAnchor.CurrentCell;
            UpdatePosition();
        }

        void UpdatePosition()
        {
            var cellPosition = targetNavigationNode.GetPosition();
            // Shallow water cells raise the marker by half a unit.
            if(targetNavigationNode.HasFlag(CellFlags.ShallowWater)) 
            {
                cellPosition.y += 0.5f;
            }
            transform.SetPositionAndRotation( cellPosition, targetNavigationNode.GetRotation());
            
            // Corner i goes to underlying cell i at the base's height, so the corner list needs at
            // least as many entries as there are underlying cells.
            if (targetNavigationNode.IsWaypoint())
            {
                using(ListPool<NavigationNode>.Get(out var underlyingCells))
                {
                    targetNavigationNode.GetUnderlyingCells(underlyingCells);
                    for (int i = 0; i < underlyingCells.Count; ++i) 
                    {
                        var cell                = underlyingCells[i];
                        var cornerPosition      = cell.GetPosition();
                        cornerPosition.y        = selectionBase.transform.position.y;
                        selectionCorners[i].transform.position = cornerPosition;
                    }
                }
            }
            else
            {
                // Other cells reset every corner to the marker's origin.
                foreach( var corner in selectionCorners)
                {
                    corner.transform.localPosition = Vector3.zero;
                }
            }
        }
    }
}
