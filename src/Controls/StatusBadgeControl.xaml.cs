/*
 * Small badge that shows the robot's state as an uppercase caption and a coloured dot, starting in
 * Ready.
 */
using System.Windows.Controls;
using SolvaLio.Models;

namespace SolvaLio.Controls
{
    public partial class StatusBadgeControl : UserControl
    {
        public StatusBadgeControl()
        {
            InitializeComponent();
            SetState(RobotState.Ready);
        }

        public void SetState(RobotState state, string? customText = null)
        {
            // Ready and any value not listed fall to the default arm; each brush key must be found
            // in the reachable resources or FindResource throws.
            var (text, brushKey) = state switch
            {
                RobotState.Validating => ("VALIDANDO DADOS", "InfoBlueBrush"),
                RobotState.Consulting => ("CONSULTANDO PROCESSO", "PjeOrangeBrush"),
                RobotState.Registering => ("CADASTRANDO PROCESSO", "PjeOrangeBrush"),
                RobotState.Moving => ("MOVIMENTANDO PROCESSO", "PjeOrangeBrush"),
                RobotState.Waiting => ("AGUARDANDO USUÁRIO", "WarningBrush"),
                RobotState.Completed => ("OPERAÇÃO CONCLUÍDA", "SuccessBrush"),
                RobotState.Error => ("ERRO NA AUTOMAÇÃO", "InstitutionalRedBrush"),
                RobotState.Interrupted => ("INTERROMPIDO PELO USUÁRIO", "InstitutionalRedBrush"),
                _ => ("ROBÔ PRONTO", "SuccessBrush")
            };

            // A custom caption replaces only the text, and the dot colour still follows the state.
            StatusTextBlock.Text = customText ?? text;
            StatusDot.Fill = (System.Windows.Media.Brush)FindResource(brushKey);
        }
    }
}
