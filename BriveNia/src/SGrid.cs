/*
 * Holds two parallel int rows of equal length, each filled with MyBase.NULL_VALUE. The constructor
 * sizes them to GRID_MAX_SIZE. SetSize allocates new rows, dropping earlier contents, and clears
 * them.
 */
using Misc;

namespace BriveNia
{
    class SGrid
    {
        public const int GRID_MAX_SIZE = 1000;

        int size = 0;
        public int[][] data = new int[2][]; // 一块数据所占的内存区.其中存有数据值和在Part内的位置.(使用INT[],是避免频繁分配内存造成程序效率低下)
        public SGrid()
        {
            SetSize(GRID_MAX_SIZE);
        }

        public void SetSize(int size)
        {
            this.size = size;
            data[0] = new int[size];
            data[1] = new int[size];
            Clear();
        }

        public void Clear()
        {
            for (int index = 0; index < size; index++)
            {
                data[0][index] = MyBase.NULL_VALUE;
                data[1][index] = MyBase.NULL_VALUE;
            }
        }
    }
}
