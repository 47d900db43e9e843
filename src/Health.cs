/*
 * Assigning zero or less through the health property destroys the GameObject, while writing
 * _health directly does not.
 */
using UnityEngine;

public class Health : MonoBehaviour {

    public int _health;

    public int health
    {
        get { return _health; }
        set 
        { 
            _health = value;
            if (_health <= 0)
              Explode();
        }
    }

    void Explode()
    {
        Destroy(gameObject);
    }
}
