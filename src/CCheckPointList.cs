/*
 * Turns a Bezier spline into a ring of checkpoint lines laid across the track. The constructor
 * samples each spline section at roughly the given spacing, skips the last sample of each section,
 * and links the checkpoints into a doubly linked ring that the final sample closes back to the
 * first. Index lookup and the ahead and behind searches all walk this ring starting from mFirst,
 * and Release frees it through mFirst.
 */
using Framework;

//
//	CCheckPointList
//
public class CCheckPointList
{
	private CCheckPoint mFirst;
	private int mListSize;
	private float mLineLength;
	private float mDistBetweenCheckPoints;

	public CCheckPointList(CBezierSpline spline, float distBetweenCheckPoints, float lineLength) {
		mFirst = null;
		mListSize = 0;
		mLineLength = lineLength;
		mDistBetweenCheckPoints = distBetweenCheckPoints;
		
		int numSections = spline.GetSectionCount();
		CCheckPoint prev = null;
		
		for (int section=0; section < numSections; ++section) {
			// divide section into equidistant chunks
			TVector3[] points;
			TVector3[] tangents;
			TVector3[] rights;

			spline.GetSectionPoints(section, distBetweenCheckPoints, out points, out tangents, out rights);

			float sectionLength = spline.GetSectionLength(section);
			// Spacing actually used inside the section, e.g. a 100-long section sampled into 5
			// points gives 25, so the checkpoint at index 2 gets distance 50 and distanceAhead 50.
			float dist = sectionLength/(points.Length-1);

			for (int index=0; index< points.Length-1; ++index) {

				// True only for the final kept sample of the final section, which is the
				// checkpoint that closes the ring.
				bool isLast = (section == numSections-1) && (index == points.Length-2);

				float distance = index * dist;
				float distanceAhead = sectionLength - distance;
				prev = AddCheckPoint(points[index], tangents[index], rights[index], isLast, prev, section, distance, distanceAhead);

				mListSize ++;
			}
		}
	}

	public void Release() {
		if (mFirst != null) {
			mFirst.Release(true);
			mFirst = null;
		}
	}
	
	private CCheckPoint AddCheckPoint(TVector3 pos, TVector3 tangent, TVector3 right, bool isLast, CCheckPoint prev, int section, float distance, float distanceAhead) {
		// Half the length goes on each side of pos, so the line is mLineLength long when right is
		// a unit vector.
		right *= mLineLength * 0.5f;
		TLine line = new TLine(pos - right, pos + right);
		
		// Its index is mListSize, which the constructor increments after each add, giving indices
		// 0, 1, 2 in creation order.
		CCheckPoint cp = new CCheckPoint(line, tangent.GetAngleXZ(), mListSize, section, distance, distanceAhead);
		
		if (mFirst == null) {
			mFirst = cp;
		} else {
			if (prev != null) {
				cp.SetPrev(prev);
				prev.SetNext(cp);
			}

			if (isLast) {
				cp.SetNext(mFirst);
				mFirst.SetPrev(cp);
			}
		}
		
		return cp;
	}
	
	public int GetListSize() {
		return mListSize;
	}
	
	public float GetDistBetweenCheckPoints() {
		return mDistBetweenCheckPoints;
	}
	
	public CCheckPoint GetCheckPoint(int index) {
		CCheckPoint cp = mFirst;
		
		// Returns null if a full lap of the ring, or a null link, finds no match.
		while (cp != null && cp.GetIndex() != index) {
			cp = cp.GetNext();
			if (cp == mFirst) cp = null;
		}
		
		return cp;
	}
	
	public int FindNearestCheckPointAhead(TVector3 pos) {
		int next = 1;

		if (mFirst != null) {
			CCheckPoint cp = mFirst.GetNext();
		
			// Keeps walking forward while the segment from the first checkpoint to pos crosses
			// each line; the result is one past the last crossed index, or 1 if none is crossed.
			while (cp != null && cp != mFirst) {	
				if (cp.Intersects(mFirst.GetPos(), pos)) {
					next = cp.GetIndex() + 1;
					cp = cp.GetNext();
				}
				else cp = null;
			}
		}

		return next;
	}

	public int FindNearestCheckPointBehind(TVector3 pos) {
		int next = 0;

		if (mFirst != null) {
			CCheckPoint prev = mFirst.GetPrev();

			// Mirror of the ahead search, walking backward; returns the last crossed index, or 0
			// if none is crossed.
			while (prev != null && prev != mFirst) {	
				if (prev.Intersects(mFirst.GetPos(), pos)) {
					next = prev.GetIndex();
					prev = prev.GetPrev();
				}
				else prev = null;
			}
		}
		
		return next;	
	}
}
