using UnityEngine;

/// <summary>
/// A child trigger that forwards a goal touch to its goal.
/// </summary>
[DisallowMultipleComponent]
public class WatchoutHiderGoalZone : MonoBehaviour
{
    private WatchoutHiderGoal _goal;

    /// <summary>
    /// A later Bind replaces the earlier goal, so a shared hitbox reports to the goal bound last.
    /// </summary>
    public void Bind(WatchoutHiderGoal goal)
    {
        _goal = goal;
    }

    private void OnTriggerEnter(Collider other)
    {
        // An unbound zone ignores touches.
        if (_goal != null)
        {
            _goal.TryEnter(other);
        }
    }
}
