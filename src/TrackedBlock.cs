/*
 * Base record for a tracked block, holding its position, owner and a validity flag that SetInvalid
 * clears. By default its JSON is just the position and CopyData writes nothing; subclasses may
 * override these.
 */
using Welremex;
using Welremex.JSON;

public class TrackedBlock
{
	protected Vector3Int position;
	protected NetworkID owner;
	protected bool isValid = true;
	public TrackedBlock(Vector3Int position, NetworkID owner)
	{
		this.position = position;
		this.owner = owner;
	}
	/// <summary>
	/// This constructor leaves position and owner at their default values.
	/// </summary>
	public TrackedBlock()
	{

	}
	/// <summary>
	/// BlockTracker indexes blocks by this value, so an override changes where a block is stored.
	/// </summary>
	public virtual Vector3Int KeyLocation { get { return position; } }
	public virtual bool IsValid
	{
		get
		{
			return isValid;
		}
	}
	public NetworkID Owner { get { return owner; } }
	public virtual void SetInvalid()
	{
		isValid = false;
	}
	public virtual JSONNode GetJSON()
	{
		return (JSONNode)position;
	}
	public virtual void CopyData(ByteBuilder b)
	{
	}
}
