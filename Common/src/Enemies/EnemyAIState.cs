/*
 * The behaviour states an enemy's AI moves between, from Idle to Returning.
 */
namespace Common.Enemies
{
    public enum EnemyAIState
    {
        Idle = 0,
        Patrolling = 1,
        Chasing = 2,
        Attacking = 3,
        Returning = 4,
    }
}
