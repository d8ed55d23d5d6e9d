namespace PhotoCull.Services
{
    // 舞台槽位的 Role（BuildStage 里 i - 2）：中间主图为 0
    public static class SlotRole
    {
        /// <summary>
        /// Other slot roles are signed offsets from this centre value.
        /// </summary>
        public const int Center = 0;
    }
}
