/*
 * Identifies a line by its thought id and line number, with value equality over both fields and a
 * matching hash, so equal instances can serve as one dictionary or set key.
 */
namespace WelreLio.Client.ToDoList;

public class LineInfo
{
    public Guid ThoughtId { get; set; }
    public int LineNum { get; set; }

    public override bool Equals(object? other)
    {
        if (other == this)
        {
            return true;
        }

        var that = other as LineInfo;
        if (that is null)
        {
            return false;
        }

        if (this.ThoughtId != that.ThoughtId)
        {
            return false;
        }

        if (this.LineNum != that.LineNum)
        {
            return false;
        }

        return true;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(this.ThoughtId, this.LineNum);
    }
}
