/// <summary>
/// Holds a key, name, state and process count, and renders all but the key as one text line.
/// </summary>
class AppRow {
    public string Key { get; set; }
    public string Name { get; set; }
    public string State { get; set; }
    public int ProcessCount { get; set; }
    public override string ToString() {
        // Name "A", State "Running" and count 3 give "A - Running (3 processes)"; a null string
        // adds nothing.
        return Name + " - " + State + " (" + ProcessCount + " processes)";
    }
}
