/*
 * Pairs a fixed name with a released flag that starts false and changes only through SetReleased.
 */
using System;

internal class ManagedResource {
    private String name;
    private Boolean released;
    public ManagedResource(
        String name
    ) {
        this.name = name;
        released = false;
    }
    ~ManagedResource() {
        OnFinalize();
    }
    private void OnFinalize() {
    }
    public String Name {
        get { return name; }
    }
    public Boolean IsReleased {
        get { return released; }
    }
    public void SetReleased(Boolean a) {
        released = a;
    }
}
